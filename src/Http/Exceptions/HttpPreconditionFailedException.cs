/*
 * An HttpException fixed to status 412, carrying the given message and body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(412, message, body)
        {
        }
    }
}
