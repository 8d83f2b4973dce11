using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Openssl.Exceptions;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// The class fixture gives every test here the same StandInController; the CA test starts two
    /// of its own on a private port instead.
    /// </summary>
    public class ControllerSignInTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;

        public ControllerSignInTests(StandInController controller)
        {
            _controller = controller;
        }

        [Fact]
        public void PasswordSignInLeavesClaimsEntitlementsAndVpnCertificate()
        {
            using var client = new SignInClient();
            Assert.Equal(File.ReadAllText(Path.Combine(_controller.Dir, "ca.pem")), client.SetController(_controller.Url));
            var providers = client.LoginApi.GetProviders();
            // The provider named hidden is left out of the list, yet it can still be fetched by
            // name.
            Assert.DoesNotContain(providers, p => p.Name == "hidden");
            Assert.IsType<CredentialProvider>(client.LoginApi.FetchIdentityProviderByName("hidden"));
            // The provider marked Default is the credentials provider used below.
            var local = Assert.IsType<CredentialProvider>(providers.Single(p => p.Default));

            local.Credentials = new Credentials("alice", "wrong");
            // A wrong password surfaces as the local error AuthenticationFailed and leaves no
            // claims token.
            var error = Assert.Throws<ErrorMessageException>(() => client.Login(local));
            Assert.Equal(SignInClient.Messages.AuthenticationFailed, error.UiError.LocalError.Message);
            Assert.Null(client.Tokens.ClaimsToken);

            local.Credentials = new Credentials("alice", "alice-pass");
            client.Login(local);
            Assert.Equal("alice", client.Tokens.ClaimsToken.Info.Username);
            // Sites are expected in the order Office, Lab.
            Assert.Equal(new[] { "Office", "Lab" }, client.Tokens.AuthorizationData.Tokens.Select(t => t.SiteInfo.Name));
            Assert.Equal("127.0.0.1:4433", client.Tokens.GetEntitlementToken("Office").SiteInfo.Gateways[0].VpndUrl);
            Assert.Contains("hostsFile: true", client.Tokens.AuthorizationData.UiInfos[0].Entitlements[0].Conditions);
            // The VPN certificate is a base64 PKCS#12 bundle with no password; it must hold the
            // private key and name the DN from the claims token.
            using var vpn = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(client.Certificates.VpnCertificate), null);
            Assert.True(vpn.HasPrivateKey);
            // Names are compared as raw DER bytes, so the text layout of either name plays no
            // part.
            Assert.Equal(new X500DistinguishedName(client.Tokens.ClaimsToken.Info.DistinguishedName).RawData, vpn.SubjectName.RawData);
        }

        /// <summary>
        /// The controller restarts on the same port with another CA between choosing it and
        /// signing in; the client moves to the stored next CA and signs in again.
        /// </summary>
        [Fact]
        public void SignInAfterTheControllerMovedToTheNextCaKeepsThePasswordWarning()
        {
            var port = StubProcess.FreePort();
            using var client = new SignInClient();
            // The first controller stops when this using block ends, which frees the port for the
            // second.
            using (var first = new StandInController(port))
            {
                client.SetController(first.Url);
            }
            // second runs on the same port with a fresh data folder, and so with its own CA.
            using var second = new StandInController(port);
            var nextCa = File.ReadAllText(Path.Combine(second.Dir, "ca.pem"));
            client.Storage.StoreNextCaCertificate("127.0.0.1", nextCa);

            var loginData = client.Login(new CredentialProvider { Name = "local", Credentials = new Credentials("alice", "alice-pass") });
            // The sign-in after the move still carries the PasswordWarningConsumable.
            Assert.Contains(loginData.Consumables, c => c is PasswordWarningConsumable);
            Assert.Equal(nextCa, client.Certificates.CaCertificate);
        }

        [Fact]
        public void ServerCertificateFromAnotherCaIsRefused()
        {
            var api = new ControllerCoreApi(10);
            Assert.Throws<CertificateInvalidException>(() => api.Initialize(new ControllerUrl(new Uri(_controller.Url)), SignInClient.OtherCaPem));
            Assert.False(api.IsInitialized);
        }
    }
}
