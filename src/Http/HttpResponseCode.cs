namespace Shared.Http
{
    public class HttpResponseCode
    {
        public const int Http_Unauthorized = 401;
        public const int Http_InternalServerError = 500;

        public HttpResponseCode(int code)
        {
            Code = code;
        }

        public int Code { get; }

        /// <summary>
        /// True for the statuses that mean the user's input was wrong (400, 401, 403), so callers
        /// show "invalid password/OTP" instead of an internal error.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 400 || statusCode == 401 || statusCode == 403;
        }
    }
}
