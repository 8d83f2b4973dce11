namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : HttpException
    {
    }
}
