using System;

namespace Shared.Openssl.Exceptions
{
    public class CertificateInvalidException : Exception
    {
    }
}
