/*
 * Checks how ControllerCoreApi turns controller answers into exceptions: each error status maps to
 * its own HttpException type, which carries the status, the JSON message and the raw body. A
 * server that cannot be reached shows up as an IOException.
 */
using System;
using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Controller
{
    public class ControllerCoreApiTests
    {
        [Theory]
        [InlineData(303, typeof(HttpSeeOtherException))]
        [InlineData(400, typeof(HttpException))]
        [InlineData(401, typeof(HttpUnauthorizedException))]
        [InlineData(402, typeof(HttpLicenseException))]
        [InlineData(404, typeof(HttpNotFoundException))]
        [InlineData(406, typeof(HttpNotAcceptableException))]
        [InlineData(412, typeof(HttpPreconditionFailedException))]
        [InlineData(500, typeof(HttpInternalServerError))]
        public void StatusBecomesItsHttpException(int status, Type expected)
        {
            var body = $"{{\"message\":\"server says {status}\"}}";
            using var server = new CannedHttpServer(path => (status, body, "/saml/idp?rid=1"));

            // Each status in the table makes GetCaCertificate throw exactly the listed type, which
            // is then read as an HttpException.
            var e = (HttpException)Assert.Throws(expected, () => new ControllerCoreApi(10).GetCaCertificate(new ControllerUrl(new Uri(server.Url))));

            Assert.Equal((status, $"server says {status}", body), (e.StatusCode, e.Message, e.Body));
            // Only a 303 exposes Location, resolved against the server address: "/saml/idp?rid=1"
            // becomes Url followed by that path.
            Assert.Equal(status == 303 ? server.Url + "/saml/idp?rid=1" : null, (e as HttpSeeOtherException)?.Location);
        }

        [Fact]
        public void NoServerIsAnIOException()
        {
            // Nothing listens on a free port, so the connection fails.
            var url = new ControllerUrl(new Uri($"http://127.0.0.1:{StubProcess.FreePort()}"));
            var e = Assert.ThrowsAny<IOException>(() => new ControllerCoreApi(10).GetCaCertificate(url));
            // The failure must not be reported as a certificate problem.
            Assert.IsNotType<CertificateInvalidException>(e);
        }
    }
}
