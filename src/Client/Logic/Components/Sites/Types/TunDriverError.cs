namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Numeric error codes of SiteStatus.ErrorCode. The certificate codes keep the numbers of
    /// the matching SslErrorCode values, so a driver can forward them unchanged.
    /// </summary>
    public enum TunDriverError
    {
        NoError = 0,
        BadCertificate = 1,
        CertificateRevoked = 2,
        CertificateExpired = 3,
        CaCertificateMissing = 4,
        DisableTunDriver = 5,
        IntegrityCheckFailure = 6,
    }
}
