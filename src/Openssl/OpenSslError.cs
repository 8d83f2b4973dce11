/*
 * A value type holding one SslErrorCode in its public error_code field.
 */
namespace Shared.Openssl
{
    public struct OpenSslError
    {
        public SslErrorCode error_code;
    }
}
