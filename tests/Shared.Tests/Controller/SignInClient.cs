/*
 * Builds the controller sign-in stack from real core types that share one TokenProvider and one
 * FileSecureStorage, and adds helpers for test tokens and a foreign CA. SetController must run
 * before Login: it chooses the controller and returns the CA certificate it got. Login then fills
 * the tokens and certificates that tests read through Tokens and Certificates.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Host;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// The controller client as the core wires it (ControllerApi, ControllerLoginApi,
    /// CertificateProvider, TokenProvider, UntrustedClaimsHandler), with the start program's
    /// storage in a temporary folder that Dispose removes.
    /// </summary>
    internal sealed class SignInClient : IDisposable
    {
        /// <summary>
        /// Messages handed to every Login; tests compare failed sign-ins with its
        /// AuthenticationFailed text.
        /// </summary>
        public static readonly AuthenticationDisplayMessages Messages = new AuthenticationDisplayMessages("Sign-in failed.");

        /// <summary>
        /// A CA certificate (PEM) that no stand-in uses.
        /// </summary>
        public static readonly string OtherCaPem = CreateCaPem();

        /// <summary>
        /// An unsigned compact JWT with the given JSON payload; the client reads payloads only.
        /// </summary>
        public static string Jwt(string payload)
        {
            // The first and last parts are fixed; only the middle part, the base64url-encoded
            // payload, changes.
            return "e30." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".c2ln";
        }

        public static long UnixTime(int secondsFromNow)
        {
            // Result is in Unix seconds, so a negative offset gives a time in the past, for
            // example -1 for a token that has just expired.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secondsFromNow;
        }

        private static string CreateCaPem()
        {
            // A 2048-bit self-signed CA, valid from a day ago to 30 days ahead, whose basic
            // constraints mark it as a CA.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            return certificate.ExportCertificatePem();
        }

        public readonly TokenProvider Tokens = new TokenProvider();
        public readonly CertificateProvider Certificates;
        public readonly UntrustedClaimsHandler DeviceClaims = new UntrustedClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler());
        public readonly ControllerLoginApi LoginApi;
        public readonly FileSecureStorage Storage;

        /// <summary>
        /// Each instance gets its own temporary folder, so stored certificates and tokens do not
        /// carry over between tests.
        /// </summary>
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;

        public SignInClient()
        {
            Storage = new FileSecureStorage(_data);
            Certificates = new CertificateProvider(Storage, Tokens);
            // ControllerApi and ControllerLoginApi share these storage, certificate and token
            // objects, so what the login writes can be seen through the public fields.
            LoginApi = new ControllerLoginApi(new ControllerApi(Storage, Certificates, Tokens, DeviceClaims, 10), Certificates, Storage, Tokens);
        }

        public void Dispose()
        {
            // The recursive delete removes everything the storage wrote.
            Directory.Delete(_data, true);
        }

        public string SetController(string url)
        {
            LoginApi.SetNewController(new ControllerUrl(new Uri(url)), out var certificate);
            return certificate;
        }

        public LoginData Login(IdentityProvider provider)
        {
            // Each login uses a fresh LoginData with a fixed device id, returned so that tests can
            // inspect its Consumables.
            var loginData = new LoginData(new DeviceInfo { DeviceId = "test-device" }) { IdentityProvider = provider };
            LoginApi.Login(loginData, Messages);
            return loginData;
        }
    }
}
