namespace Shared.Openssl
{
    public enum SslErrorCode
    {
        NO_ERROR,
    }
}
