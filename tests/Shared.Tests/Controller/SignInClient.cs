using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// The controller client as the core wires it (ControllerApi, ControllerLoginApi,
    /// CertificateProvider, TokenProvider, UntrustedClaimsHandler), with storage in memory.
    /// </summary>
    internal sealed class SignInClient
    {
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

        public readonly TokenProvider Tokens = new TokenProvider();
        public readonly CertificateProvider Certificates;
        public readonly UntrustedClaimsHandler DeviceClaims = new UntrustedClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler());
        public readonly ControllerLoginApi LoginApi;

        public SignInClient()
        {
            var storage = new MemoryStorage();
            Certificates = new CertificateProvider(storage, Tokens);
            LoginApi = new ControllerLoginApi(new ControllerApi(storage, Certificates, Tokens, DeviceClaims, 10), Certificates, storage, Tokens);
        }

        public string SetController(string url)
        {
            LoginApi.SetNewController(new ControllerUrl(new Uri(url)), out var certificate);
            return certificate;
        }

        public void Login(IdentityProvider provider)
        {
            LoginApi.Login(new LoginData(new DeviceInfo { DeviceId = "test-device" }) { IdentityProvider = provider }, Messages);
        }

        /// <summary>
        /// Secure storage in a dictionary; credentials and authentication certificates are not kept.
        /// </summary>
        private sealed class MemoryStorage : ISecureStorage
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            private string Get(string key) => _values.GetValueOrDefault(key);
            public bool Available() => true;
            public void StoreCredentials(Credentials credentials) { }
            public Credentials FetchCredentials() => null;
            public void RemoveCredentials() { }
            public List<SecureCertificate> FetchAuthenticationCertificates() => new List<SecureCertificate>();
            public void StoreOnBoardingCookie(string key, string value) => _values["cookie:" + key] = value;
            public string FetchOnBoardingCookie(string key) => Get("cookie:" + key);
            public void StoreCaCertificate(string host, string certificate) => _values["ca:" + host] = certificate;
            public string FetchCaCertificate(string host) => Get("ca:" + host);
            public void RemoveCaCertificate(string host) => _values.Remove("ca:" + host);
            public bool VerifyCertificate(string certificate) => _values.ContainsValue(certificate);
            public void StoreNextCaCertificate(string host, string certificate) => _values["next:" + host] = certificate;
            public string FetchNextCaCertificate(string host) => Get("next:" + host);
            public void MigrateNextCaCertificate(string host, string previousPrefix, string nextPrefix) => _values.Remove("next:" + host);
            public void StoreClientCertificate(string name, string pkcs12) => _values["client:" + name] = pkcs12;
            public string FetchClientCertificate(string name) => Get("client:" + name);
            public void RemoveClientCertificate(string name) => _values.Remove("client:" + name);
            public string GetSpaConfig() => Get("spa");
            public void StoreSpaConfig(string config) => _values["spa"] = config;
            public void ClearSpaConfig() => _values.Remove("spa");
            public void Wipe() => _values.Clear();
        }
    }
}
