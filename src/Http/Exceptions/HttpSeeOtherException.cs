/*
 * An HttpException fixed to status 303 that also keeps the Location it was given.
 */
namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string message, string body, string location) : base(303, message, body)
        {
            Location = location;
        }

        public string Location { get; }
    }
}
