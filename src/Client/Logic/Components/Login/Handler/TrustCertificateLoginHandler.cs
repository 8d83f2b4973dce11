using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class TrustCertificateLoginHandler
    {
        /// <summary>
        /// certificate is PEM or bare base64 DER; the SHA-256 fingerprint is upper-case hex without
        /// separators.
        /// </summary>
        public static string RetrieveCertificateInfo(string certificate, CertificateInfoType infoType)
        {
            using var x509 = certificate.Contains("-----BEGIN")
                ? X509Certificate2.CreateFromPem(certificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            return Convert.ToHexString(SHA256.HashData(x509.RawData));
        }
    }
}
