using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A non-2xx answer. Not an IOException: callers catch connection failures separately.
    /// Message is the server's JSON "message" when there is one.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }
}
