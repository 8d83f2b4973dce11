using System;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A client certificate for certificate sign-in: Pkcs12 is the base64 PKCS#12 holding the
    /// certificate and its private key.
    /// </summary>
    public class SecureCertificate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Pkcs12 { get; set; }
        public string Password { get; set; }

        public X509Certificate2 ToX509()
        {
            return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(Pkcs12), Password, X509KeyStorageFlags.EphemeralKeySet);
        }
    }
}
