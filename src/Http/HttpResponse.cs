using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string reason, string body)
        {
        }
    }
}
