using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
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
    /// CertificateProvider, TokenProvider), with storage in memory and no device claims.
    /// </summary>
    internal sealed class SignInClient
    {
        public static readonly AuthenticationDisplayMessages Messages = new AuthenticationDisplayMessages { AuthenticationFailed = "Sign-in failed." };

        public readonly TokenProvider Tokens = new TokenProvider();
        public readonly CertificateProvider Certificates;
        public readonly ControllerLoginApi LoginApi;

        public SignInClient()
        {
            var storage = new MemoryStorage();
            Certificates = new CertificateProvider(storage, Tokens);
            LoginApi = new ControllerLoginApi(new ControllerApi(storage, Certificates, Tokens, new NoDeviceClaims(), 10), Certificates, storage, Tokens);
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

        private sealed class MemoryStorage : ISecureStorage
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            private Credentials _credentials;

            private string Get(string key) => _values.TryGetValue(key, out var value) ? value : null;
            public bool Available() => true;
            public void StoreCredentials(Credentials credentials) => _credentials = credentials;
            public Credentials FetchCredentials() => _credentials;
            public void RemoveCredentials() => _credentials = null;
            public List<SecureCertificate> FetchAuthenticationCertificates() => new List<SecureCertificate>();
            public void StoreOnBoardingCookie(string key, string value) => _values["cookie:" + key] = value;
            public string FetchOnBoardingCookie(string key) => Get("cookie:" + key);
            public void StoreCaCertificate(string hostname, string certificate) => _values["ca:" + hostname] = certificate;
            public string FetchCaCertificate(string hostname) => Get("ca:" + hostname);
            public void RemoveCaCertificate(string hostname) => _values.Remove("ca:" + hostname);
            public bool VerifyCertificate(string certificate) => _values.ContainsValue(certificate);
            public void StoreNextCaCertificate(string hostname, string certificate) => _values["next:" + hostname] = certificate;
            public string FetchNextCaCertificate(string hostname) => Get("next:" + hostname);
            public void MigrateNextCaCertificate(string hostname, string previousPrefix, string nextPrefix) => _values.Remove("next:" + hostname);
            public void StoreClientCertificate(string name, string pkcs12) => _values["client:" + name] = pkcs12;
            public string FetchClientCertificate(string name) => Get("client:" + name);
            public void RemoveClientCertificate(string name) => _values.Remove("client:" + name);
            public string GetSpaConfig() => Get("spa");
            public void StoreSpaConfig(string config) => _values["spa"] = config;
            public void ClearSpaConfig() => _values.Remove("spa");
            public void Wipe() => _values.Clear();
        }

        private sealed class NoDeviceClaims : IUntrustedClaimsHandler
        {
            public UntrustedClaimsToken UntrustedClaimsToken => null;
            public event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;
            public void AddReasonClaim(string claimSuffix, string value) { }
            public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> checksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> download) { }
            public void StartScheduledDeviceClaimUpdate() { }
            public void CleanUp() { }
        }
    }
}
