namespace Shared.Http
{
    /// <summary>
    /// The target of a request line; Uri is its path without the query.
    /// </summary>
    public class HttpUri
    {
        public HttpUri(string requestTarget)
        {
            var query = requestTarget.IndexOf('?');
            Uri = query < 0 ? requestTarget : requestTarget.Substring(0, query);
        }

        public string Uri { get; }
    }
}
