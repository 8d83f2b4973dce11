/*
 * Five certificate fields: SHA-256 fingerprint, subject, issuer and validity bounds.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    public enum CertificateInfoType
    {
        FingerprintSha256,
        Subject,
        Issuer,
        ValidFrom,
        ValidTo
    }
}
