/*
 * Runs the start program against one gateway process per site and a tunnel driver process, with a
 * fresh StandInController for each test instance. The tests watch both the UI model and the
 * gateways' log lines. Everything started is registered through Keep, so Dispose tears it down in
 * reverse order before the controller. SignIn points each site at its gateway and then signs in
 * through every UI step. The tests then send commands to the gateways on standard input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Tests.Controller;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// Sites connecting and remedies asked by gateways as a UI sees them: the start program with
    /// the tunnel-driver stand-in, a gateway stand-in per site and its own controller stand-in.
    /// </summary>
    public sealed class TunnelJobTests : IDisposable
    {
        /// <summary>
        /// Base32 TOTP seed given to the user who signs in; the OTP test derives its code from it
        /// with SignInJobTests.Totp.
        /// </summary>
        private const string Secret = "JBFHX9CSUMMI2IFV";
        private readonly StandInController _controller = new StandInController();
        private readonly List<IDisposable> _started = new List<IDisposable>();

        public void Dispose()
        {
            // Reversed so that the last things started, the UI session and then the core, are
            // disposed before the driver and the gateways.
            _started.Reverse();
            _started.ForEach(s => s.Dispose());
            _controller.Dispose();
        }

        private T Keep<T>(T started) where T : IDisposable
        {
            _started.Add(started);
            return started;
        }

        private StubProcess Gateway(int port, string site, params string[] more)
        {
            // Extra arguments such as --routes or --remedy are appended after the port, the CA
            // folder and the site.
            var gateway = Keep(new StubProcess("Gateway", new[] { "--port", port.ToString(), "--ca-dir", _controller.Dir, "--site", site }.Concat(more).ToArray()));
            // Returns only after the gateway logs that it is listening, so it is up before the
            // core is pointed at it.
            gateway.WaitForLine("listening on");
            return gateway;
        }

        /// <summary>
        /// Points Office and Lab at the gateway ports (alice gets a TOTP secret), starts the driver
        /// and the core and signs alice in.
        /// </summary>
        private UiSession SignIn(int office, int lab)
        {
            _controller.Change(data =>
            {
                foreach (var site in data["sites"])
                {
                    // Any site not named Office gets the lab port.
                    var port = (string)site["name"] == "Office" ? office : lab;
                    site["gateways"][0]["vpndUrl"] = "127.0.0.1:" + port;
                    site["gateways"][0]["controlChannelUrl"] = "https://127.0.0.1:" + port;
                    site["entitlementBasedRouting"] = true;
                }
                var alice = data["users"].First(u => (string)u["username"] == "alice");
                alice["secondFactor"] = "totp";
                alice["totpSecret"] = Secret;
            });

            var tun = StubProcess.FreePort();
            Keep(new StubProcess("TunDriver", "--port", tun.ToString())).WaitForLine("listening on");
            // A fresh folder, seeded with short timeouts in settings.json before the core starts
            // on it.
            var folder = Directory.CreateTempSubdirectory("core-").FullName;
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                "{\"TimeoutSettings\":{\"LogicTimeout\":100,\"ConnectingStatusTimeout\":10,\"ConnectionTimeout\":5}}");
            var core = Keep(new CoreProcess("app", "127.0.0.1:" + tun, folder));
            var ui = Keep(new UiSession(core.Port));
            ui.Call("ready");
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            ui.Answer(ui.WaitForTask("controllerUrl"), new { inputtedControllerUrl = _controller.Url });
            ui.Answer(ui.WaitForTask("trustCertificate"), new { trusted = true });
            ui.Answer(ui.WaitForTask("identityProvider"), new { selectedProvider = "local" });
            ui.Answer(ui.WaitForTask("credentials"), new { username = "alice", password = "alice-pass", rememberMe = false });
            // Generous: the core makes a 4096-bit RSA key for its VPN certificate first.
            ui.WaitFor(m => (string)m["status"] == "connecting", 90);
            return ui;
        }

        [Fact]
        public void SitesConnectThroughTheDriverAndTheirGateways()
        {
            int officePort = StubProcess.FreePort(), labPort = StubProcess.FreePort();
            var office = Gateway(officePort, "Office", "--routes", "10.30.0.0/16,10.31.0.0/16");
            var lab = Gateway(labPort, "Lab");
            var ui = SignIn(officePort, labPort);

            office.WaitForLine("login ok");
            lab.WaitForLine("login ok");
            var model = ui.WaitFor(m => (string)m["status"] == "connected");
            Assert.Equal(new[] { "Lab", "Office" }, model["services"].Select(s => (string)s["name"]).OrderBy(n => n));
            ui.WaitFor(m => m["tunService"]?["routes"]?.Values<string>().Contains("10.31.0.0/16") == true);

            // Commands on the gateway's standard input make it send a request to the core; each is
            // followed by waits for the log lines of the core's reply.
            office.Process.StandardInput.WriteLine("token-renewal");
            office.WaitForLine("sent token-renewal request");
            office.WaitForLine("update-tokens ok");
            office.Process.StandardInput.WriteLine("session-removed admin");
            office.WaitForLine("sent session-removed request");
            office.WaitForLine("login ok");
            // The tunnel replays its cached tokens; the core logs in again on its own.
            office.WaitForLine("login ok");

            // Reinitialising drops and remakes the links: the status falls back to connecting, and
            // Office sees a disconnect followed by a new login.
            ui.Call("reinitializeConnections");
            ui.WaitFor(m => (string)m["status"] == "connecting");
            office.WaitForLine("client disconnected");
            office.WaitForLine("login ok");
            ui.WaitFor(m => (string)m["status"] == "connected");

            // With Lab's gateway gone only Office stays up, so the status must read
            // partiallyconnected.
            lab.Dispose();
            ui.WaitFor(m => (string)m["status"] == "partiallyconnected");
            ui.Call("logout");
            office.WaitForLine("client disconnected");
        }

        [Fact]
        public void OtpAndReasonAskedByGatewaysAreCheckedAndLetTheSitesIn()
        {
            int officePort = StubProcess.FreePort(), labPort = StubProcess.FreePort();
            var office = Gateway(officePort, "Office", "--remedy", "otp");
            var lab = Gateway(labPort, "Lab", "--remedy", "reason");
            var ui = SignIn(officePort, labPort);

            var otp = ui.WaitForTask("otp");
            // Office is waiting on the OTP remedy, so it is listed but not connected while the
            // task is open.
            Assert.Contains(ui.Model["services"], s => (string)s["name"] == "Office" && !(bool)s["connected"]);
            ui.Answer(otp, new { pin = "000000" });
            ui.WaitForTask("otp", t => (bool)t["hasError"]);
            // A code from the shared seed passes, after which Office takes updated tokens and
            // reports READY.
            ui.Answer(otp, new { pin = SignInJobTests.Totp(Secret) });
            office.WaitForLine("update-tokens ok");
            office.WaitForLine("sent READY");
            ui.Answer(ui.WaitForTask("reason"), new { reason = "nightly build" });
            lab.WaitForLine("sent READY");
            ui.WaitFor(m => (string)m["status"] == "connected");
        }
    }
}
