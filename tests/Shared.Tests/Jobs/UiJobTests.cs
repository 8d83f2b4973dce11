/*
 * Exercises the start program in app mode through a UiSession the way a UI does: starting,
 * shutting down, the first-run sign-in steps with their error paths, URL configurations, client
 * certificates and the remaining UI calls. Each test gets its own core and data folder but shares
 * the class's StandInController fixture. Fingerprint and UrlConfig rebuild what the CA certificate
 * and the controller address should produce, so the tests can check the trust prompt and feed in
 * encoded configurations.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// Start, first-run approval, address, trust, provider and password sign-in and the UI calls as
    /// a UI does them: the start program in app mode, the controller stand-in, a websocket client.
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
            // Before ready is called, the core reports idle.
            Assert.Equal("idle", (string)ui.Call("getStatus")["result"]["status"]);

            using var second = new UiSession(core.Port);
            // -32000 lies in the JSON-RPC range for server-defined errors: a shutdown from a
            // second session is refused, and only the first session ends the process.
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
                // A bare IPv6 address without brackets must be refused with a message saying so.
                ui.Answer(address, new { inputtedControllerUrl = "::1" });
                Assert.Contains("brackets", (string)ui.WaitForTask("controllerUrl", t => (string)t["controllerUrlErrorMessage"] != null)["controllerUrlErrorMessage"]);
                ui.Answer(address, new { inputtedControllerUrl = _controller.Url });

                var trust = ui.WaitForTask("trustCertificate");
                // The trust prompt must show the SHA-256 fingerprint of the fixture's CA file.
                Assert.Equal(Fingerprint(), (string)trust["fingerprint"]);
                ui.Answer(trust, new { trusted = true });

                var providers = ui.WaitForTask("identityProvider");
                Assert.Equal("Local users", (string)providers["defaultProvider"]);
                // An unknown provider name keeps the task open with a validation error.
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

            // Restarted on the same data folder after the UI shut it down, so the approval given
            // above must not be asked for again.
            core.Start();
            using (var ui = new UiSession(core.Port))
            {
                ui.Call("ready");
                var model = ui.WaitFor(m => (string)m["status"] == "connecting");
                Assert.DoesNotContain(model["tasks"], t => (string)t["type"] == "userApproval");
            }
        }

        [Fact]
        public void UrlConfigIsAppliedAndAMismatchedFingerprintRefused()
        {
            using var core = new CoreProcess();
            using var ui = new UiSession(core.Port);
            ui.Call("ready");
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            var address = ui.WaitForTask("controllerUrl");
            // A fingerprint of 64 'A' characters does not match the CA, so the address step must
            // fail.
            ui.Answer(address, new { inputtedControllerUrl = _controller.Url + "/" + UrlConfig(new string('A', 64), "local") });
            Assert.NotNull((string)ui.WaitForTask("controllerUrl", t => (string)t["controllerUrlErrorMessage"] != null)["controllerUrlErrorMessage"]);

            // With the right fingerprint the configuration is taken as given: the trust prompt is
            // skipped, and credentials ask for the provider named in it, shown here as Service
            // accounts.
            ui.Call("setEncodedMimeUrl", new[] { _controller.Url + "/" + UrlConfig(Fingerprint(), "hidden") });
            var credentials = ui.WaitForTask("credentials");
            Assert.Equal("Service accounts", (string)credentials["identityProviderName"]);
            Assert.DoesNotContain(ui.Model["tasks"], t => (string)t["type"] == "trustCertificate");
        }

        [Fact]
        public void RejectedCertificateReturnsToTheAddressAndAClientCertificateSignsIn()
        {
            using var core = new CoreProcess();
            Directory.CreateDirectory(Path.Combine(core.Data, "certificates"));
            // Copied after start but before sign-in; the certificate prompt below must list it
            // under its file name without the extension.
            File.Copy(Path.Combine(_controller.Dir, "user.p12"), Path.Combine(core.Data, "certificates", "alice.p12"));
            using var ui = new UiSession(core.Port);
            ui.Call("ready");
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            var address = ui.WaitForTask("controllerUrl");
            ui.Answer(address, new { inputtedControllerUrl = _controller.Url });
            // Declining trust returns to the address step, which is answered again before the
            // certificate is trusted.
            ui.Answer(ui.WaitForTask("trustCertificate"), new { trusted = false });
            ui.Answer(ui.WaitForTask("controllerUrl"), new { inputtedControllerUrl = _controller.Url });
            ui.Answer(ui.WaitForTask("trustCertificate"), new { trusted = true });
            ui.Answer(ui.WaitForTask("identityProvider"), new { selectedProvider = "cert" });

            var certificate = ui.WaitForTask("certificate");
            Assert.Equal(new[] { "alice" }, certificate["certificates"].Values<string>());
            // Index 5 is out of range with one certificate listed, so the task reports an error;
            // index 0 then signs in.
            ui.Answer(certificate, new { selectedCertificateIndex = 5 });
            ui.WaitForTask("certificate", t => (bool)t["hasError"]);
            ui.Answer(certificate, new { selectedCertificateIndex = 0 });
            ui.WaitFor(m => (string)m["status"] == "connecting");
        }

        [Fact]
        public void UiCallsReachTasksSettingsAndTheProcess()
        {
            using var core = new CoreProcess();
            using var ui = new UiSession(core.Port);
            ui.Call("ready");
            // reinitializeConnections must answer without an error even before anyone has signed
            // in.
            Assert.Null(ui.Call("reinitializeConnections")["error"]);
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            ui.Answer(ui.WaitForTask("controllerUrl"), new { inputtedControllerUrl = _controller.Url });
            ui.Answer(ui.WaitForTask("trustCertificate"), new { trusted = true });
            // Cancelling the provider prompt goes back to the address step.
            ui.Call("cancelTask", new[] { (string)ui.WaitForTask("identityProvider")["id"] });
            ui.Answer(ui.WaitForTask("controllerUrl"), new { inputtedControllerUrl = _controller.Url });
            var providers = ui.WaitForTask("identityProvider");
            // gotoProvider asks for the provider step anew, which is recognised by a task id
            // different from the one just answered.
            ui.Answer(providers, new { selectedProvider = "local", gotoProvider = true });
            ui.Answer(ui.WaitForTask("identityProvider", t => (string)t["id"] != (string)providers["id"]), new { selectedProvider = "local" });
            ui.Answer(ui.WaitForTask("credentials"), new { username = "alice", password = "alice-pass", rememberMe = true });
            ui.WaitFor(m => (string)m["status"] == "connecting");

            ui.Call("disconnectSession");
            ui.WaitForTask("credentials");
            // After disconnectSession, the remembered password is still in secure.json.
            Assert.Contains("alice-pass", File.ReadAllText(Path.Combine(core.Data, "secure.json")));

            ui.Call("setAutoStart", new[] { true });
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(core.Data, "settings.json")))["AutoStart"]);
            // The locale change happens while the level is warn, so its log line must be absent
            // once debug is back and getStatus is logged.
            ui.Call("setLogLevel", new[] { "warn" });
            ui.Call("setLocale", new[] { "de-DE" });
            ui.Call("setLogLevel", new[] { "debug" });
            ui.Call("getStatus");
            core.Process.WaitForLine("received getStatus");
            Assert.DoesNotContain(core.Process.Output, line => line.Contains("Setting locale to de-DE"));

            ui.Call("wipeData");
            Assert.False(File.Exists(Path.Combine(core.Data, "secure.json")));
            Assert.False(File.Exists(Path.Combine(core.Data, "settings.json")));

            // kamikaze ends the process at once: it must exit within 10 s without logging Stopped.
            ui.Send("kamikaze");
            Assert.True(core.Process.Process.WaitForExit(10000));
            Assert.DoesNotContain(core.Process.Output, line => line.Contains("Stopped."));
        }

        private static string UrlConfig(string fingerprint, string provider)
        {
            var json = new JObject { ["caFingerprint"] = fingerprint, ["identityProvider"] = provider }.ToString();
            // Base64Url keeps the encoded JSON usable as one URL path segment.
            return System.Buffers.Text.Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(json));
        }

        private string Fingerprint()
        {
            // The same SHA-256 fingerprint computation as SessionJobTests.SignIn, over the
            // fixture's ca.pem.
            return Client.Logic.Components.Login.Handler.TrustCertificateLoginHandler.RetrieveCertificateInfo(
                File.ReadAllText(Path.Combine(_controller.Dir, "ca.pem")), Client.Logic.Components.Login.Handler.CertificateInfoType.FingerprintSha256);
        }
    }
}
