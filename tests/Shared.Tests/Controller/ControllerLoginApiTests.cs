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
        /// A controller that signs in anybody, except that path answers status with body.
        /// </summary>
        private static CannedHttpServer Controller(string failingPath, int status, string body)
        {
            var claims = TestData.Jwt($"{{\"jti\":\"1\",\"dn\":\"CN=a\",\"username\":\"a\",\"exp\":{TestData.UnixTime(3600)}}}");
            var site = TestData.Jwt($"{{\"site\":{{\"name\":\"Office\"}},\"exp\":{TestData.UnixTime(3600)}}}");
            return new CannedHttpServer(path => path == failingPath ? (status, body, "https://idp/saml") : path switch
            {
                "/certificate/ca" => (200, Newtonsoft.Json.JsonConvert.SerializeObject(new { certificate = TestData.OtherCaPem }), null),
                "/status" => (200, "{\"apiVersion\":1}", null),
                "/authentication" => (200, $"{{\"claimsToken\":\"{claims}\"}}", null),
                "/authorization" => (200, $"{{\"entitlementTokens\":[\"{site}\"]}}", null),
                _ => (404, "{\"message\":\"no\"}", null)
            });
        }

        [Theory]
        [InlineData("/certificate/ca", 404, nameof(DisplayMessages.NotAController), false)]
        [InlineData("/status", 406, nameof(DisplayMessages.ApiIncompatibleError), false)]
        [InlineData("/authentication", 401, "AuthenticationFailed", true)]
        [InlineData("/authentication", 500, nameof(DisplayMessages.InternalError), false)]
        [InlineData("/authentication", 412, nameof(DisplayMessages.OnBoardingFailedError), false)]
        [InlineData("/authorization", 402, nameof(DisplayMessages.LicenseError), false)]
        [InlineData("/authorization", 200, nameof(DisplayMessages.NoEntitlementToken), false)]
        public void FailureBecomesItsMessage(string path, int status, string message, bool local)
        {
            using var server = Controller(path, status, "{\"message\":\"server text\",\"otpRequired\":false,\"entitlementTokens\":[]}");
            var client = new SignInClient();

            var e = Assert.Throws<ErrorMessageException>(() =>
            {
                client.SetController(server.Url);
                client.Login(new SamlProvider { Name = "sso", Token = "t" });
            });

            var expected = message == "AuthenticationFailed"
                ? SignInClient.Messages.AuthenticationFailed
                : (string)typeof(DisplayMessages).GetProperty(message).GetValue(null);
            Assert.Equal(expected, (local ? e.UiError.LocalError : e.UiError.GlobalError).Message);
            Assert.Null(client.Tokens.ClaimsToken);
        }

        [Fact]
        public void OnBoardingWithSecondFactorAsksForIt()
        {
            using var server = Controller("/authentication", 412, "{\"otpRequired\":true,\"otpMessage\":\"second factor\"}");
            var client = new SignInClient();
            client.SetController(server.Url);

            var e = Assert.Throws<OnBoardingOtpException>(() => client.Login(new SamlProvider { Name = "sso", Token = "t" }));
            Assert.Equal("second factor", e.OtpMessage);
        }

        [Fact]
        public void RedirectIsHandedToTheProvider()
        {
            using var server = Controller("/authentication", 303, "{\"message\":\"browser\"}");
            var client = new SignInClient();
            client.SetController(server.Url);
            var provider = new SamlProvider { Name = "sso" };

            Assert.Throws<HttpSeeOtherException>(() => client.Login(provider));
            Assert.Equal("https://idp/saml", provider.RedirectUrl);
        }
    }
}
