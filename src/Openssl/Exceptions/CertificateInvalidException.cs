using System;
using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// The server's certificate failed the check against the trusted CA or the host name. It is
    /// an IOException because callers that only catch IOException treat it as a connection
    /// failure; callers that care catch it first.
    /// </summary>
    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }

        public CertificateInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
