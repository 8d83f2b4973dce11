/*
 * Drives SAML, multi-factor on-boarding, RADIUS and push sign-ins through a UiSession, with
 * SignInTo taking each test through approval, address, certificate trust and provider choice. For
 * SAML the test plays the browser: it reads the sign-in URL from the core's log, fetches the page
 * and posts its SAMLResponse form back with HttpClient. One-time codes come from Totp, which
 * TunnelJobTests also uses.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// SAML sign-in and renewal and the on-boarding second factor as a UI does them, the test
    /// acting as the browser for SAML. Own controller instance: on-boarding state lives in it.
    /// Tests using the fixed SAML port 29001 belong to the collection "SAML port" so they never run
    /// at the same time.
    /// </summary>
    [Collection("SAML port")]
    public class SignInJobTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;

        public SignInJobTests(StandInController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Carol's claims token lives 60 s, so the renewal prompt comes after 30 s.
        /// </summary>
        [Fact]
        public async Task SamlSignInThroughTheBrowserPageAndItsRenewal()
        {
            _controller.Change(data => data["users"].First(u => (string)u["username"] == "carol")["claimsTokenSeconds"] = 60);
            using var core = new CoreProcess();
            using var ui = SignInTo(core, "sso");
            // Accepts any server certificate so that the browser role can reach the controller's
            // HTTPS pages.
            using var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            async Task Browse()
            {
                // The URL is the text after the marker, with the trailing full stop removed.
                var url = core.Process.WaitForLine("Starting the browser to ").Split("Starting the browser to ")[1].TrimEnd('.');
                var page = await browser.GetStringAsync(url);
                // Captures the form's action and the SAMLResponse value; without
                // RegexOptions.Singleline both must sit on the same line of the page.
                var form = Regex.Match(page, "action=\"([^\"]+)\".*name=\"SAMLResponse\" value=\"([^\"]+)\"");
                var closing = await browser.PostAsync(form.Groups[1].Value, new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = form.Groups[2].Value }));
                Assert.True(closing.IsSuccessStatusCode);
                Assert.DoesNotContain("[SUCCESS]", await closing.Content.ReadAsStringAsync());
            }

            ui.Answer(ui.WaitForTask("saml"), new { });
            await Browse();
            Assert.Equal("Carol Cole", (string)ui.WaitFor(m => (string)m["status"] == "connecting")["user"]["name"]);

            // No predicate is given; the 90 limit covers the roughly 30 s until the renewal
            // prompt, with room to spare.
            ui.Answer(ui.WaitForTask("renewSamlToken", null, 90), new { });
            await Browse();
            core.Process.WaitForLine("Authentication succeeded");
            ui.WaitFor(m => m["tasks"].All(t => (string)t["type"] != "renewSamlToken"));
        }

        [Fact]
        public void OnBoardingShowsTheSeedAndATotpCodeStoresTheCookie()
        {
            using var core = new CoreProcess();
            using var ui = SignInTo(core, "mfa");
            ui.Answer(ui.WaitForTask("credentials"), new { username = "bob", password = "bob-pass" });
            var onBoarding = ui.WaitForTask("onBoardingOtp");
            Assert.StartsWith("otpauth://totp/", (string)onBoarding["otpAuthUrl"]);
            // A five-digit code cannot match, so the task must stay open with a PIN error.
            ui.Answer(onBoarding, new { otp = "00000" });
            ui.WaitForTask("onBoardingOtp", t => (string)t["pinErrorMessage"] != null);
            // The same task is answered again with a code computed from the seed that the task
            // itself showed.
            ui.Answer(onBoarding, new { otp = Totp((string)onBoarding["secret"]) });
            ui.WaitFor(m => (string)m["status"] == "connecting");

            // Signing out and in again must not repeat on-boarding, since the second factor was
            // stored by the first sign-in.
            ui.Call("logout", new object[] { null });
            ui.Answer(ui.WaitForTask("credentials"), new { username = "bob", password = "bob-pass" });
            var model = ui.WaitFor(m => (string)m["status"] == "connecting");
            Assert.DoesNotContain(model["tasks"], t => (string)t["type"] == "onBoardingOtp");
        }

        [Fact]
        public void RadiusAndPushUsersSignInTheirWay()
        {
            using var core = new CoreProcess();
            using var ui = SignInTo(core, "mfa");
            ui.Answer(ui.WaitForTask("credentials"), new { username = "rita", password = "rita-pass" });
            var radius = ui.WaitForTask("onBoardingOtp");
            ui.Answer(radius, new { otp = "00000" });
            // For this user a wrong code shows up as an extra message rather than as a PIN error.
            ui.WaitForTask("onBoardingOtp", t => (string)t["extraMessage"] != null);
            ui.Answer(radius, new { otp = Totp("KRUGKIDROVUWG2ZAMJZG653OEBTG66BA") });
            ui.WaitFor(m => (string)m["status"] == "connecting");

            ui.Call("logout", new object[] { null });
            ui.Answer(ui.WaitForTask("credentials"), new { username = "paul", password = "paul-pass" });
            // The push user answers nothing: the task only carries push = true, and the test waits
            // for the sign-in to complete.
            Assert.True((bool)ui.WaitForTask("onBoardingOtp")["push"]);
            ui.WaitFor(m => (string)m["status"] == "connecting");
        }

        private UiSession SignInTo(CoreProcess core, string provider)
        {
            var ui = new UiSession(core.Port);
            ui.Call("ready");
            ui.Answer(ui.WaitForTask("userApproval"), new { });
            // Unlike SessionJobTests.SignIn, the address is typed and the certificate trusted by
            // hand before the given provider is chosen.
            ui.Answer(ui.WaitForTask("controllerUrl"), new { inputtedControllerUrl = _controller.Url });
            ui.Answer(ui.WaitForTask("trustCertificate"), new { trusted = true });
            ui.Answer(ui.WaitForTask("identityProvider"), new { selectedProvider = provider });
            return ui;
        }

        /// <summary>
        /// RFC 6238: HMAC-SHA1 over the 30-second counter, dynamic truncation, 6 digits.
        /// </summary>
        internal static string Totp(string base32)
        {
            // Each base32 character maps to its 5-bit index, after any '=' padding is dropped; for
            // example, 16 characters give 80 bits.
            var bits = string.Concat(base32.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            // Whole bytes only: 80 bits give 10 key bytes, and any leftover of fewer than 8 bits
            // is ignored.
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var counter = new byte[8];
            // The counter is the number of whole 30 s steps since the Unix epoch, written as 8
            // big-endian bytes; for example, 95 s gives 3.
            BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            var hash = HMACSHA1.HashData(key, counter);
            // The low 4 bits of the last hash byte pick an offset from 0 to 15. Four bytes are
            // read from there, the sign bit is cleared, the result is taken modulo 1000000 and
            // zero-padded, so 1234 becomes 001234.
            return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 15)) & 0x7fffffff) % 1000000).ToString("D6");
        }
    }
}
