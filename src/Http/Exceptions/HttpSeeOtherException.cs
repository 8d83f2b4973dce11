namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public string Location { get; set; }
    }
}
