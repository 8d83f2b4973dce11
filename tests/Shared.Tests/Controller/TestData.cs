using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Tests.Controller
{
    internal static class TestData
    {
        /// <summary>
        /// A CA certificate (PEM) that no stand-in uses.
        /// </summary>
        public static readonly string OtherCaPem = CreateCaPem();

        /// <summary>
        /// An unsigned compact JWT with the given JSON payload; the client reads payloads only.
        /// </summary>
        public static string Jwt(string payload)
        {
            return "e30." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".c2ln";
        }

        public static long UnixTime(int secondsFromNow)
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secondsFromNow;
        }

        private static string CreateCaPem()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            return certificate.ExportCertificatePem();
        }
    }
}
