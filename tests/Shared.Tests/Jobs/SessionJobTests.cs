/*
 * Tests the signed-in session through a UiSession against the StandInController fixture, whose
 * controller.json each test rewrites before it starts the core. Data always starts from a copy of
 * the file made when the class is first built, so one test's changes never carry into the next,
 * and Data(d => { }) simply restores that copy. Most tests sign in through SignIn, which supplies
 * the address and CA fingerprint as one encoded URL. They then restart the core on the same data
 * folder to check what it remembered.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Tests.Controller;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// The signed-in session, sign-out, the client update offer and device claims as a UI sees
    /// them: the start program signed in to a controller stand-in of this class whose data file
    /// each test sets.
    /// </summary>
    public class SessionJobTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;
        private readonly string _original;

        public SessionJobTests(StandInController controller)
        {
            _controller = controller;
            _original = Path.Combine(controller.Dir, "controller.orig.json");
            // The fixture is shared by every test of the class, so the copy is made only once;
            // later constructions find it and leave it alone.
            if (!File.Exists(_original))
            {
                File.Copy(Path.Combine(controller.Dir, "controller.json"), _original);
            }
        }

        [Fact]
        public void SignedInSessionShowsUserRulesAndPromptsAndRenewsShortTokens()
        {
            Data(d => { });
            using var core = new CoreProcess();
            using (var ui = SignIn(core))
            {
                Assert.Equal("Alice Archer", (string)ui.Model["user"]["name"]);
                Assert.Equal(new[] { "Office", "Lab" }, ui.Model["entitlements"].Select(e => (string)e["siteName"]));
                Assert.Equal("No SMB out", (string)ui.Model["ringfenceRules"][0]["name"]);
                Assert.Equal("Welcome to the stand-in controller.", (string)ui.WaitForTask("messageOfTheDay")["message"]);
                var warning = ui.WaitForTask("passwordExpiration");
                Assert.Contains("5 day", (string)warning["message"]);
                // The timestamp must be UTC text with exactly seven fractional second digits and a
                // trailing Z.
                Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{7}Z$", (string)warning["expirationTimestamp"]);
            }

            core.Stop();
            // A 4-second claims token. The restart reuses the data folder, so the core signs in
            // from the credentials remembered above without a credentials prompt.
            Data(d => User(d)["claimsTokenSeconds"] = 4);
            core.Start();
            using (var ui = new UiSession(core.Port))
            {
                ui.Call("ready");
                ui.WaitFor(SignedIn);
                // Six seconds outlast the 4-second token, so the log must show at least a second
                // successful authentication while the status, the user and both prompts stay as
                // they were.
                Thread.Sleep(6000);
                var model = ui.Call("getStatus")["result"];
                Assert.True(core.Process.Output.Count(l => l.Contains("Authentication succeeded")) >= 2);
                Assert.Equal(("connecting", "Alice Archer"), ((string)model["status"], (string)model["user"]["name"]));
                Assert.Equal(new[] { "messageOfTheDay", "passwordExpiration" }, model["tasks"].Select(t => (string)t["type"]).OrderBy(t => t));
            }
        }

        [Fact]
        public void IdleAndSignOutReturnToTheSignInStepsAndLogoutForgets()
        {
            Data(d => d["inactivityTimeoutMinutes"] = 1);
            var data = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // 3600 is far beyond the one-minute inactivity timeout set above, and the test expects
            // a core started on this prepared folder to drop the session and ask for credentials
            // with an inactivity message.
            File.WriteAllText(Path.Combine(data, "idle-seconds"), "3600");
            using var core = new CoreProcess(data: data);
            using var ui = SignIn(core, false);
            var credentials = ui.WaitForTask("credentials", t => ((string)t["errorMessage"])?.Contains("inactivity") == true, 90);

            // Restores the original controller data, without the one-minute timeout, before
            // signing in again.
            Data(d => { });
            ui.Answer(credentials, new { username = "alice", password = "alice-pass", rememberMe = true });
            ui.WaitFor(SignedIn);
            ui.Call("disconnectSession");
            credentials = ui.WaitForTask("credentials");
            Thread.Sleep(1000);
            Assert.Equal("notloggedin", (string)ui.Call("getStatus")["result"]["status"]);
            ui.Answer(credentials, new { username = "alice", password = "alice-pass", rememberMe = true });
            ui.WaitFor(SignedIn);
            // With rememberMe set, secure.json must hold both stored credentials and client
            // certificates; the logout below must empty both.
            Assert.True(Secure(core)["Credentials"].HasValues && Secure(core)["ClientCertificates"].HasValues);
            ui.Call("logout");
            ui.WaitForTask("credentials");
            Assert.False(Secure(core)["Credentials"].HasValues || Secure(core)["ClientCertificates"].HasValues);
        }

        [Fact]
        public void UpdateUrlIsDownloadedOfferedRunAndItsSuccessShownOnce()
        {
            var port = StubProcess.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves only the first request, answering with a shell script that touches a file
            // named after itself plus .ran; that file is how the test sees that the installer ran.
            Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("#!/bin/sh\ntouch \"$0.ran\"\n"));
                context.Response.Close();
            });
            Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{port}/setup.sh");
            using var core = new CoreProcess();
            using (var ui = SignIn(core))
            {
                ui.WaitForTask("newClientUpdate", t => (string)t["updateState"] == "ReadyToInstall");
                ui.WaitFor(m => (bool)m["hasPendingVersionUpdate"]);
                ui.Call("confirmVersionUpdate");
                var ran = Path.Combine(core.Data, "installer", "setup.sh.ran");
                // Waits up to 100 × 100 ms, that is 10 s, for the marker file.
                for (var i = 0; i < 100 && !File.Exists(ran); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(ran));
            }

            Data(d => { });
            // Two restarts on the same data folder: the Succeeded update task must show on the
            // first (start == 0) and must be gone on the second.
            for (var start = 0; start < 2; start++)
            {
                core.Stop();
                core.Start();
                using var ui = new UiSession(core.Port);
                ui.Call("ready");
                var model = ui.WaitFor(SignedIn);
                Assert.Equal(start == 0, model["tasks"].Any(t => (string)t["updateState"] == "Succeeded"));
            }
        }

        [Fact]
        public void TheControllerSeesTheOnDemandClaims()
        {
            // The test assembly's path exists and the other path does not, so the controller must
            // receive agent: true and legacy: false as the first site's conditions.
            Data(d => d["onDemandClaims"] = JArray.FromObject(new[]
            {
                new { name = "agent", command = "fileExists", args = new[] { typeof(SessionJobTests).Assembly.Location } },
                new { name = "legacy", command = "fileExists", args = new[] { "/nonexistent/agent" } }
            }));
            using var core = new CoreProcess();
            using var ui = SignIn(core);
            Assert.Equal(new[] { "agent: true", "legacy: false" }, ui.Model["entitlements"][0]["entitlements"][0]["conditions"].Values<string>());
        }

        private UiSession SignIn(CoreProcess core, bool wait = true)
        {
            var ui = new UiSession(core.Port);
            ui.Call("ready");
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            ui.WaitForTask("controllerUrl");
            // SHA-256 fingerprint of the fixture's CA, the same value the trust prompt shows.
            var fingerprint = Client.Logic.Components.Login.Handler.TrustCertificateLoginHandler.RetrieveCertificateInfo(
                File.ReadAllText(Path.Combine(_controller.Dir, "ca.pem")), Client.Logic.Components.Login.Handler.CertificateInfoType.FingerprintSha256);
            // The JSON holding the fingerprint and the provider is Base64Url-encoded and appended
            // to the controller URL as one path segment.
            var config = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(new JObject { ["caFingerprint"] = fingerprint, ["identityProvider"] = "local" }.ToString()));
            // Handing over the encoded URL settles the address and trust steps, so credentials are
            // the next task.
            ui.Call("setEncodedMimeUrl", new[] { _controller.Url + "/" + config });
            ui.Answer(ui.WaitForTask("credentials"), new { username = "alice", password = "alice-pass", rememberMe = true });
            if (wait)
            {
                // Callers that wait for some other outcome themselves pass false; 90 is the wait
                // limit given to this first sign-in.
                ui.WaitFor(SignedIn, 90);
            }
            return ui;
        }

        private static JObject Secure(CoreProcess core) => JObject.Parse(File.ReadAllText(Path.Combine(core.Data, "secure.json")));

        private static bool SignedIn(JObject model) => (string)model["status"] == "connecting";

        private void Data(Action<JObject> change)
        {
            var data = JObject.Parse(File.ReadAllText(_original));
            change(data);
            // Always built from the saved copy, so changes from earlier calls are dropped rather
            // than stacked.
            File.WriteAllText(Path.Combine(_controller.Dir, "controller.json"), data.ToString());
        }

        private static JObject User(JObject data) => data["users"].Children<JObject>().First(u => (string)u["username"] == "alice");
    }
}
