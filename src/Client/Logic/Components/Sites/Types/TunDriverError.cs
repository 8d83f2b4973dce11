namespace Shared.Client.Logic.Components.Sites.Types
{
    public enum TunDriverError
    {
        BadCertificate,
        CertificateRevoked,
        CertificateExpired,
        CaCertificateMissing,
        DisableTunDriver,
        IntegrityCheckFailure,
    }
}
