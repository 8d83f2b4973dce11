/*
 * Holds the status, reason, headers and body that HttpServer writes back. Null headers become an
 * empty dictionary, so Headers can always be enumerated.
 */
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string reason, string body)
        {
            Headers = headers ?? new HttpHeaderDictionary();
            Code = code;
            Reason = reason;
            Body = body;
        }

        public HttpHeaderDictionary Headers { get; }
        public HttpResponseCode Code { get; }
        public string Reason { get; }
        public string Body { get; }

        /// <summary>
        /// A status without a body.
        /// </summary>
        public static HttpResponse Empty(int code, string reason)
        {
            // HttpServer writes a null body as Content-Length 0.
            return new HttpResponse(null, new HttpResponseCode(code), reason, null);
        }
    }
}
