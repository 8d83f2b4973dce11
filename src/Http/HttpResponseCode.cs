using System;

namespace Shared.Http
{
    public class HttpResponseCode
    {
        public const int Http_Unauthorized = 401;
        public const int Http_InternalServerError = 500;
        public HttpResponseCode(int code)
        {
        }
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            throw new NotImplementedException();
        }
    }
}
