namespace Shared.Openssl
{
    /// <summary>
    /// Why a tunnel could not be opened. The certificate values keep the numbers of the matching
    /// TunDriverError values, so a driver forwards them unchanged.
    /// </summary>
    public enum SslErrorCode
    {
        NO_ERROR = 0,
        /// <summary>The gateway refused the handshake (client certificate not accepted).</summary>
        BAD_CERTIFICATE = 1,
        CERTIFICATE_EXPIRED = 3,
        /// <summary>The CA is missing or does not validate the gateway's certificate.</summary>
        CA_CERTIFICATE_MISSING = 4,
        CONNECT_FAILED = 100,
    }
}
