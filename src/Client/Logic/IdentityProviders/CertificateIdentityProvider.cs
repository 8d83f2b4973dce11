/*
 * Identity provider for certificate sign-in. AddAuthentication puts CreateSignedData's result on
 * the request, a JSON of UTC time stamp and random nonce. That result also carries an RSA
 * signature over the JSON's UTF-8 bytes and the certificate as PEM. Only the chosen certificate
 * name carries over between instances via CopySettings; the certificate itself does not.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Sign-in with a client certificate: a time stamp and a nonce are signed with the
    /// certificate's private key and sent with the certificate.
    /// </summary>
    public class CertificateIdentityProvider : IdentityProvider
    {
        public SecureCertificate Certificate { get; set; }

        /// <summary>
        /// Name of the certificate chosen last time.
        /// </summary>
        public string CertificateName { get; set; }

        public override string Type => "Certificate";

        public override void CopySettings(IdentityProvider other)
        {
            // Copies only from a different instance with the same Name; a null CertificateName
            // there keeps the current value.
            if (other is CertificateIdentityProvider provider && provider != this && provider.Name == Name)
            {
                CertificateName = provider.CertificateName ?? CertificateName;
            }
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // Null without a certificate id; for example Name "Corp" and Id "AB12" give
            // "corp-ab12".
            return Certificate?.Id == null ? null : $"{Name}-{Certificate.Id}".ToLowerInvariant();
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory)
        {
            return new CertificateProviderHandler(this);
        }

        public override void AddAuthentication(AuthenticationRequestContract request)
        {
            request.SignedData = CreateSignedData();
        }

        /// <summary>
        /// Throws ArgumentException without a certificate and CryptographicException when it
        /// cannot sign.
        /// </summary>
        public SignedData CreateSignedData()
        {
            if (Certificate == null)
            {
                throw new ArgumentException("No certificate is selected.");
            }
            // Both the certificate and the key are disposed on return, after the PEM export and
            // signing below have finished.
            using var certificate = Certificate.ToX509();
            // Only RSA keys are used; a certificate with another key type, or none, throws here.
            using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
            // The "o" format gives an ISO 8601 round-trip time, and "N" gives 32 hex digits
            // without hyphens. The signature covers this exact string, so Data must travel
            // unchanged.
            var data = JsonConvert.SerializeObject(new { timestamp = DateTime.UtcNow.ToString("o"), nonce = Guid.NewGuid().ToString("N") });
            return new SignedData
            {
                Data = data,
                Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                Certificate = certificate.ExportCertificatePem()
            };
        }
    }
}
