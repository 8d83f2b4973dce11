// Stand-in for the controller server: its key material (CAs, TLS and user certificates, token key),
// compact JWTs signed RS256 with the token key, and TOTP codes (RFC 6238).
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Controller
{
    internal static class Crypto
    {
        public const string ServerAuth = "1.3.6.1.5.5.7.3.1";
        public const string ClientAuth = "1.3.6.1.5.5.7.3.2";

        /// <summary>
        /// The token signing key; token.key (PKCS#8) and token.pem (public key) in the folder.
        /// </summary>
        public static RSA TokenKey;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// NAME.pem and NAME.key from the folder, made by request (issued by issuer, or self-signed)
        /// when they are missing.
        /// </summary>
        public static X509Certificate2 LoadOrCreate(string dir, string name, Func<RSA, CertificateRequest> request, X509Certificate2 issuer, int days)
        {
            var pem = Path.Combine(dir, name + ".pem");
            var key = Path.Combine(dir, name + ".key");
            if (!File.Exists(pem) || !File.Exists(key))
            {
                using var rsa = RSA.Create(2048);
                using var certificate = issuer == null
                    ? request(rsa).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(days))
                    : Issue(issuer, request(rsa), days);
                File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(pem, certificate.ExportCertificatePem());
            }
            return X509Certificate2.CreateFromPemFile(pem, key);
        }

        public static void LoadOrCreateTokenKey(string dir)
        {
            var key = Path.Combine(dir, "token.key");
            TokenKey = RSA.Create(2048);
            if (File.Exists(key))
            {
                TokenKey.ImportFromPem(File.ReadAllText(key));
                return;
            }
            File.WriteAllText(key, TokenKey.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(Path.Combine(dir, "token.pem"), TokenKey.ExportSubjectPublicKeyInfoPem());
        }

        public static CertificateRequest Ca(RSA key, string subject)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            return request;
        }

        public static CertificateRequest Leaf(RSA key, string subject, string usage, SubjectAlternativeNameBuilder names = null)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
            if (names != null)
            {
                request.CertificateExtensions.Add(names.Build());
            }
            return request;
        }

        public static X509Certificate2 Issue(X509Certificate2 issuer, CertificateRequest request, int days)
        {
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7f;
            var notAfter = DateTimeOffset.UtcNow.AddDays(days);
            return request.Create(issuer, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter < issuer.NotAfter ? notAfter : issuer.NotAfter, serial);
        }

        /// <summary>
        /// A one-day client certificate for subject with the posted public key (SPKI or PKCS#1 PEM).
        /// </summary>
        public static string IssueFromPublicKey(X509Certificate2 ca, string subject, string publicKeyPem)
        {
            using var key = RSA.Create();
            key.ImportFromPem(publicKeyPem);
            using var certificate = Issue(ca, Leaf(key, subject, ClientAuth), 1);
            return certificate.ExportCertificatePem();
        }

        public static bool ChainsTo(X509Certificate2 certificate, X509Certificate2 root)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        }

        public static string Sign(JsonObject payload)
        {
            var text = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." +
                       Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return text + "." + Base64Url.EncodeToString(TokenKey.SignData(Encoding.ASCII.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// The payload of a token signed with the token key that has not expired, else null.
        /// </summary>
        public static JsonObject Verify(string token)
        {
            var parts = token?.Split('.');
            try
            {
                if (parts?.Length != 3 || !TokenKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                        Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }
                var payload = Decode(token);
                return (long?)payload?["exp"] > Now ? payload : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The payload of a JWT-shaped token, or the object itself when the token is bare JSON;
        /// null when it is neither. Nothing is verified.
        /// </summary>
        public static JsonObject Decode(string token)
        {
            try
            {
                return token == null ? null
                    : token.TrimStart().StartsWith('{') ? JsonNode.Parse(token) as JsonObject
                    : JsonNode.Parse(Base64Url.DecodeFromChars(token.Split('.')[1])) as JsonObject;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// RFC 6238: HMAC-SHA1, 30 s steps, 6 digits; the step before and after count too.
        /// </summary>
        public static bool CheckTotp(string base32Secret, string code)
        {
            if (base32Secret == null || code == null)
            {
                return false;
            }
            var key = Base32(base32Secret);
            var message = new byte[8];
            for (var step = Now / 30 - 1; step <= Now / 30 + 1; step++)
            {
                BinaryPrimitives.WriteInt64BigEndian(message, step);
                var hash = HMACSHA1.HashData(key, message);
                var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 15)) & 0x7fffffff) % 1000000;
                if (value.ToString("D6") == code.Trim())
                {
                    return true;
                }
            }
            return false;
        }

        private static byte[] Base32(string text)
        {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.TrimEnd('=').ToUpperInvariant())
            {
                buffer = (buffer << 5) | Math.Max(0, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c));
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                    buffer &= (1 << bits) - 1;
                }
            }
            return bytes.ToArray();
        }
    }
}
