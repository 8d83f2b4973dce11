/*
 * Drives ControllerLoginApi against a CannedHttpServer that acts as a controller but fails at one
 * chosen path, and checks what the sign-in throws. That is an ErrorMessageException with the
 * matching display message, an OnBoardingOtpException with the second-factor prompt, or the
 * HttpSeeOtherException whose redirect the SAML provider keeps. No claims token may be left behind
 * in any case.
 */
using System;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http.Exceptions;
using Xunit;

namespace Shared.Tests.Controller
{
    public class ControllerLoginApiTests
    {
        /// <summary>
        /// Sets a controller that signs in anybody, except that failingPath answers status with
        /// body, and signs in with provider; returns what was thrown.
        /// </summary>
        private static Exception SignIn(string failingPath, int status, string body, SamlProvider provider)
        {
            // The claims token is valid for an hour, so only the failing path can stop the
            // sign-in.
            var claims = SignInClient.Jwt($"{{\"jti\":\"1\",\"dn\":\"CN=a\",\"exp\":{SignInClient.UnixTime(3600)}}}");
            var site = SignInClient.Jwt("{\"site\":{\"name\":\"Office\"}}");
            using var server = new CannedHttpServer(path => path == failingPath ? (status, body, "https://idp/saml") : path switch
            {
                "/certificate/ca" => (200, Newtonsoft.Json.JsonConvert.SerializeObject(new { certificate = SignInClient.OtherCaPem }), null),
                "/status" => (200, "{\"apiVersion\":1}", null),
                "/authentication" => (200, $"{{\"claimsToken\":\"{claims}\"}}", null),
                _ => (200, $"{{\"entitlementTokens\":[\"{site}\"]}}", null)
            });
            using var client = new SignInClient();
            var e = Record.Exception(() =>
            {
                // Both steps run inside Record.Exception, so a failure in either one is returned;
                // for example, a 404 on /certificate/ca fails before login starts.
                client.SetController(server.Url);
                client.Login(provider);
            });
            // Whatever failed, the sign-in must not keep a claims token.
            Assert.Null(client.Tokens.ClaimsToken);
            return e;
        }

        [Theory]
        [InlineData("/certificate/ca", 404, nameof(DisplayMessages.NotAController))]
        [InlineData("/status", 406, nameof(DisplayMessages.ApiIncompatibleError))]
        [InlineData("/authentication", 401, null)]
        [InlineData("/authentication", 500, nameof(DisplayMessages.InternalError))]
        [InlineData("/authentication", 412, nameof(DisplayMessages.OnBoardingFailedError))]
        [InlineData("/authorization", 402, nameof(DisplayMessages.LicenseError))]
        [InlineData("/authorization", 200, nameof(DisplayMessages.NoEntitlementToken))]
        public void FailureBecomesItsMessage(string path, int status, string message)
        {
            // The failing body has an empty entitlementTokens list, so a 200 on /authorization
            // leads to NoEntitlementToken.
            var e = Assert.IsType<ErrorMessageException>(SignIn(path, status, "{\"message\":\"server\",\"otpRequired\":false,\"entitlementTokens\":[]}", new SamlProvider { Token = "t" }));

            // A 401 shows Messages.AuthenticationFailed as the local error; every other case shows
            // its DisplayMessages text as the global error.
            var shown = message == null ? e.UiError.LocalError : e.UiError.GlobalError;
            // The expected text is read by reflection from the static DisplayMessages property
            // named in the test data.
            Assert.Equal(message == null ? SignInClient.Messages.AuthenticationFailed : (string)typeof(DisplayMessages).GetProperty(message).GetValue(null), shown.Message);
        }

        [Fact]
        public void OnBoardingWithSecondFactorAsksForIt()
        {
            // A 412 with otpRequired true asks for a second factor instead of failing with
            // OnBoardingFailedError.
            var e = Assert.IsType<OnBoardingOtpException>(SignIn("/authentication", 412, "{\"otpRequired\":true,\"otpMessage\":\"second factor\"}", new SamlProvider { Token = "t" }));
            Assert.Equal("second factor", e.OtpMessage);
        }

        [Fact]
        public void RedirectIsHandedToTheProvider()
        {
            // This SAML provider has no Token, so the 303 propagates and its Location lands in
            // RedirectUrl.
            var provider = new SamlProvider();
            Assert.IsType<HttpSeeOtherException>(SignIn("/authentication", 303, "{\"message\":\"browser\"}", provider));
            Assert.Equal("https://idp/saml", provider.RedirectUrl);
        }
    }
}
