/*
 * Checks login rules one at a time: how UrlFormatter normalises typed controller addresses and
 * shows them again, parsing of the base64url URL config and of stored SPA JSON, SHA-256
 * certificate fingerprints from PEM or base64 DER, provider lookup by name, and a LoginLogic
 * wizard. The wizard test runs Process on a pool thread, watches its ActionCenter for posted
 * steps, and stops it with Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Helpers;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;
using Shared.Extensions;
using Shared.Host;
using Xunit;

namespace Shared.Tests.Login
{
    public class LoginRuleTests
    {
        /// <summary>
        /// Spaces are trimmed, http becomes https, a port is kept, and the first path segment
        /// ("abc") comes back as the config while the URI keeps only the root; bare "::1" and empty
        /// text give null for both.
        /// </summary>
        [Theory]
        [InlineData("ctl.example.com", "https://ctl.example.com/", null)]
        [InlineData(" http://ctl.example.com:8443/abc/ ", "https://ctl.example.com:8443/", "abc")]
        [InlineData("[::1]:444", "https://[::1]:444/", null)]
        [InlineData("::1", null, null)]
        [InlineData("", null, null)]
        public void TypedAddressesAreNormalised(string typed, string expected, string config)
        {
            Assert.Equal(expected, UrlFormatter.NormalizedControllerUrl(typed, out var urlConfig)?.ToString());
            Assert.Equal(config, urlConfig);
        }

        [Fact]
        public void AddressesAreShownWithoutSchemeAndSlash()
        {
            Assert.Equal("ctl.example.com:8443", UrlFormatter.UserifyControllerUrl(new Uri("https://ctl.example.com:8443/")));
            Assert.Equal("ab12", UrlFormatter.GetLeftSpaPart("ab12cd34"));
        }

        [Fact]
        public void UrlConfigAndStoredSpaAreParsed()
        {
            // The fingerprint loses its colon and space and is upper-cased ("ab:cd 12" gives
            // "ABCD12"); text that is not base64url JSON gives null instead of throwing.
            var json = "{\"spa\":{\"name\":\"n\",\"key\":\"k\"},\"caFingerprint\":\"ab:cd 12\",\"identityProvider\":\"local\"}";
            var encoded = System.Buffers.Text.Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(json));
            var config = UrlFormatter.ParseUrlConfig(encoded);
            Assert.Equal(("n", "k", "ABCD12", "local"), (config.Spa.Name, config.Spa.Key, config.CaFingerprint, config.IdentityProviderName));
            Assert.Null(UrlFormatter.ParseUrlConfig("abcd..."));

            Assert.Equal("k", SpaUtil.ParseSpa("{\"name\":\"n\",\"key\":\"k\"}").Key);
            // ParseSpa takes plain JSON only, so the base64url form of the same data gives null.
            Assert.Null(SpaUtil.ParseSpa(encoded));
            Assert.Equal("TCP", config.Spa.ToSpaConfig().Mode);
            Assert.Equal("Disabled", Client.Spa.SpaConfig.BuiltIn().ToSpaConfig().Mode);
        }

        [Fact]
        public void FingerprintIsTheSameForPemAndDer()
        {
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=ca", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
            // Upper-case hex SHA-256 of the DER bytes, which both PEM text and bare base64 DER
            // must yield.
            var expected = Convert.ToHexString(SHA256.HashData(certificate.RawData));
            Assert.Equal(expected, TrustCertificateLoginHandler.RetrieveCertificateInfo(certificate.ExportCertificatePem(), CertificateInfoType.FingerprintSha256));
            Assert.Equal(expected, TrustCertificateLoginHandler.RetrieveCertificateInfo(Convert.ToBase64String(certificate.RawData), CertificateInfoType.FingerprintSha256));
        }

        [Fact]
        public void ProvidersAreFoundByNameThenDisplayNameIgnoringCase()
        {
            // The SAML provider's DisplayName equals the credential provider's Name, so the first
            // lookup shows that a Name match wins over a DisplayName match.
            var providers = new List<IdentityProvider>
            {
                new CredentialProvider { Name = "local", DisplayName = "Local users" },
                new SamlProvider { Name = "sso", DisplayName = "local" }
            };
            Assert.IsType<CredentialProvider>(providers.GetProviderFromAnyName("local"));
            Assert.IsType<CredentialProvider>(providers.GetProviderFromAnyName("LOCAL USERS"));
            Assert.IsType<SamlProvider>(providers.GetProviderFromAnyName("SSO"));
            Assert.Null(providers.GetProviderFromAnyName("nobody"));
        }

        [Fact]
        public void WaitingWizardRestartsFromAnAddressAndEndsWhenDisposed()
        {
            var data = Path.Combine(Path.GetTempPath(), "login-" + Guid.NewGuid().ToString("N"));
            var actionCenter = new ActionCenter();
            var logic = new LoginLogic(new LoginData(null), true, null, actionCenter, null, new FileSettingsManager(data),
                new FileSecureStorage(data), null, null, null);
            // Process blocks while it waits for input on the ActionCenter, so it runs on a pool
            // thread.
            var run = Task.Run(() => logic.Process(null));

            // Waits up to 10 seconds, then requires exactly one pending action and casts it; on
            // timeout it returns null.
            ControllerUrlAction Pending() => SpinWait.SpinUntil(() => actionCenter.GetPendingConsumerActions().Any(), 10000)
                ? (ControllerUrlAction)actionCenter.GetPendingConsumerActions().Single() : null;
            var first = Pending();
            logic.RestartFromControllerUrl("not an address");
            // The restart posts a new ControllerUrlAction object, so a reference different from
            // first marks it.
            SpinWait.SpinUntil(() => Pending() != first, 10000);
            Assert.Equal("not an address", ((LiveControllerUrlContract)Pending().CreateContract("1")).InputtedControllerUrl);

            // Dispose must end the blocked Process: it returns false within 10 seconds and no step
            // stays pending.
            logic.Dispose();
            Assert.True(run.Wait(10000));
            Assert.False(run.Result);
            Assert.Empty(actionCenter.GetPendingConsumerActions());
        }
    }
}
