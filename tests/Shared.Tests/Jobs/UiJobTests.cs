using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// Jobs 1-6 and 15 as a UI does them: the start program in app mode, the controller stand-in,
    /// a websocket client.
    /// </summary>
    public class UiJobTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;

        public UiJobTests(StandInController controller)
        {
            _controller = controller;
        }

        [Fact]
        public void CoreStartsIdleAndOnlyTheMainConnectionShutsItDown()
        {
            using var core = new CoreProcess();
            using var ui = new UiSession(core.Port);
            Assert.Equal("idle", (string)ui.Call("getStatus")["result"]["status"]);

            using var second = new UiSession(core.Port);
            Assert.Equal(-32000, (int)second.Call("shutdown")["error"]["code"]);
            ui.Call("shutdown");
            Assert.True(core.Process.Process.WaitForExit(20000));
        }

        [Fact]
        public void FirstStartAsksApprovalThenSignsInWithPassword()
        {
            using var core = new CoreProcess();
            using (var ui = new UiSession(core.Port))
            {
                ui.Call("ready");
                ui.Answer(ui.WaitForTask("userApproval"), new { });

                var address = ui.WaitForTask("controllerUrl");
                ui.Answer(address, new { inputtedControllerUrl = "::1" });
                Assert.Contains("brackets", (string)ui.WaitForTask("controllerUrl", t => (string)t["controllerUrlErrorMessage"] != null)["controllerUrlErrorMessage"]);
                ui.Answer(address, new { inputtedControllerUrl = _controller.Url });

                var trust = ui.WaitForTask("trustCertificate");
                Assert.Equal(Fingerprint(), (string)trust["fingerprint"]);
                ui.Answer(trust, new { trusted = true });

                var providers = ui.WaitForTask("identityProvider");
                Assert.Equal("Local users", (string)providers["defaultProvider"]);
                ui.Answer(providers, new { selectedProvider = "nobody" });
                Assert.NotNull((string)ui.WaitForTask("identityProvider", t => (string)t["validationErrorMessage"] != null)["validationErrorMessage"]);
                ui.Answer(providers, new { selectedProvider = "local" });

                var credentials = ui.WaitForTask("credentials");
                ui.Answer(credentials, new { username = "alice", password = "wrong", rememberMe = true });
                ui.WaitForTask("credentials", t => (string)t["credentialsErrorMessage"] != null);
                ui.Answer(credentials, new { username = "alice", password = "alice-pass", rememberMe = true });
                ui.WaitFor(m => (string)m["status"] == "connecting" && (string)m["user"]?["name"] != null);
                ui.Call("shutdown");
            }
            Assert.True(core.Process.Process.WaitForExit(20000));

            core.Start();
            using (var ui = new UiSession(core.Port))
            {
                ui.Call("ready");
                var model = ui.WaitFor(m => (string)m["status"] == "connecting");
                Assert.DoesNotContain(model["tasks"], t => (string)t["type"] == "userApproval");
            }
        }

        private string Fingerprint()
        {
            return Client.Logic.Components.Login.Handler.TrustCertificateLoginHandler.RetrieveCertificateInfo(
                File.ReadAllText(Path.Combine(_controller.Dir, "ca.pem")), Client.Logic.Components.Login.Handler.CertificateInfoType.FingerprintSha256);
        }
    }
}
