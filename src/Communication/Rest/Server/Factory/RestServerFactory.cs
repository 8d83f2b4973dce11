using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        /// <summary>
        /// An unstarted server for form posts to service: the path picks the contract type (none:
        /// 404), the form fields fill its members by name, and verb and path name the method, e.g.
        /// "post_saml" for POST /saml (MissingMethodException: 405). Field values are left
        /// URL-encoded; the service decodes what it reads.
        /// </summary>
        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service)
        {
            return new HttpServer(port, request => Serve(service, request));
        }

        private static HttpResponse Serve(IRestServerService service, HttpRequest request)
        {
            var path = new HttpUri(request.Target);
            var type = service.PathToType(path);
            if (type == null)
            {
                return HttpResponse.Empty(404, "Not Found");
            }

            var fields = new JObject();
            foreach (var field in request.Body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = field.IndexOf('=');
                fields[equals < 0 ? field : field.Substring(0, equals)] = equals < 0 ? "" : field.Substring(equals + 1);
            }

            var method = request.Method.ToLowerInvariant() + "_" + path.Uri.Trim('/').Replace('/', '_');
            try
            {
                return service.Execute(method, fields.ToObject(type), request.Headers) as HttpResponse ?? HttpResponse.Empty(204, "No Content");
            }
            catch (MissingMethodException)
            {
                return HttpResponse.Empty(405, "Method Not Allowed");
            }
            catch (Exception e) when (e is ArgumentException || e is JsonException)
            {
                return HttpResponse.Empty(400, "Bad Request");
            }
            catch (Exception e)
            {
                Log.Error($"'{method}' has failed: {e}");
                return HttpResponse.Empty(500, "Internal Server Error");
            }
        }
    }
}
