/*
 * Exercises native shim calls through OpenSslWrapper: a zlib pack and unpack round trip with its
 * failure returns, and a key pair from shim_rsa_keygen wrapped into a PKCS#12 bundle around a
 * certificate that a CA built with .NET signs. Pack reports failure as zero or less, and unpack as
 * a negative value.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Openssl;
using Xunit;

namespace Shared.Tests.Base
{
    public class ShimTests
    {
        /// <summary>
        /// Method identifier passed to pack and unpack; zlib output unpacked with method 1 must
        /// fail.
        /// </summary>
        private const byte Zlib = 2;

        [Fact]
        public void PackedDataUnpacksToTheSameBytes()
        {
            // 5003 bytes that are almost all one repeated letter, so the packed length must come
            // out below the input length.
            var text = Encoding.ASCII.GetBytes(new string('r', 5000) + "end");
            var packed = new byte[text.Length + 10];
            // Packed output starts at offset 5 of packed and may take at most text.Length bytes;
            // the 10 spare bytes in the buffer cover that offset.
            var packedLength = OpenSslWrapper.shim_pack(Zlib, text, text.Length, packed, 5, text.Length);
            Assert.InRange(packedLength, 1, text.Length - 1);

            var unpacked = new byte[text.Length];
            Assert.Equal(text.Length, OpenSslWrapper.shim_unpack(Zlib, packed, 5, packedLength, unpacked, unpacked.Length));
            Assert.Equal(text, unpacked);

            // A 100-byte target cannot hold the 5003 bytes, so unpack returns a negative value.
            Assert.True(OpenSslWrapper.shim_unpack(Zlib, packed, 5, packedLength, new byte[100], 100) < 0);
            // A 4-byte limit cannot hold the packed data, so pack reports zero or less.
            Assert.True(OpenSslWrapper.shim_pack(Zlib, text, text.Length, packed, 0, 4) <= 0);
            Assert.True(OpenSslWrapper.shim_unpack(1, packed, 5, packedLength, unpacked, unpacked.Length) < 0);
        }

        [Fact]
        public void GeneratedKeyAndSignedCertificateMakeALoadableBundle()
        {
            // The result is two PEM texts joined by a comma: the private key first and the public
            // key second, as the code below uses them.
            var keys = OpenSslWrapper.shim_rsa_keygen(2048).Split(',');
            using var publicKey = RSA.Create();
            publicKey.ImportFromPem(keys[1]);
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=ca", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var request = new CertificateRequest("CN=user", publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Serial number is the single byte 1, and the certificate is valid from one hour
            // before now to one hour after.
            using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), new byte[] { 1 });

            var bundle = OpenSslWrapper.shim_pkcs12_create(signed.ExportCertificatePem(), keys[0]);

            // The bundle comes back as base64 PKCS#12 with no password, and must carry the private
            // key and the user subject.
            using var loaded = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(bundle), null);
            Assert.True(loaded.HasPrivateKey);
            Assert.Equal("CN=user", loaded.Subject);
        }
    }
}
