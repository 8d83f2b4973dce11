using System;
using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Http.Exceptions;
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
            var api = new ControllerCoreApi(10);

            var e = Assert.Throws(expected, () => api.GetCaCertificate(new ControllerUrl(new Uri(server.Url))));

            var http = (HttpException)e;
            Assert.Equal((status, $"server says {status}", body), (http.StatusCode, http.Message, http.Body));
            Assert.Equal(status == 303 ? server.Url + "/saml/idp?rid=1" : null, (http as HttpSeeOtherException)?.Location);
        }

        [Fact]
        public void BodyWithoutMessageIsNamedByStatus()
        {
            using var server = new CannedHttpServer(path => (418, "<html/>", null));
            var e = Assert.Throws<HttpException>(() => new ControllerCoreApi(10).GetCaCertificate(new ControllerUrl(new Uri(server.Url))));
            Assert.Equal("HTTP 418 Status", e.Message);
        }

        [Fact]
        public void NoServerIsAnIOException()
        {
            var url = new ControllerUrl(new Uri($"http://127.0.0.1:{StubProcess.FreePort()}"));
            var e = Assert.ThrowsAny<IOException>(() => new ControllerCoreApi(10).GetCaCertificate(url));
            Assert.IsNotType<Shared.Openssl.Exceptions.CertificateInvalidException>(e);
        }

        [Fact]
        public void UnsupportedVersionOnInitializeIsApiVersionIncompatible()
        {
            using var server = new CannedHttpServer(path => (406, "{\"message\":\"version\"}", null));
            var api = new ControllerCoreApi(10);
            Assert.Throws<ApiVersionIncompatibleException>(() => api.Initialize(new ControllerUrl(new Uri(server.Url)), TestData.OtherCaPem));
            Assert.False(api.IsInitialized);
        }
    }
}
