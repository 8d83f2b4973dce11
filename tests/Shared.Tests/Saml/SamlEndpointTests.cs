/*
 * Starts SamlService behind a form server from RestServerFactory on a free loopback port and talks
 * to it with HttpClient as a browser would. The tests cover a posted SAMLResponse reaching
 * OnSamlTokenReceived unchanged, the status codes for other methods and paths, and starting on a
 * port that is already bound.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Saml
{
    /// <summary>
    /// Rules of the local SAML endpoint: SamlService behind the form server, as SamlHandler runs it.
    /// </summary>
    public sealed class SamlEndpointTests
    {
        private readonly int _port = StubProcess.FreePort();
        private readonly HttpClient _browser = new HttpClient();

        [Fact]
        public async Task PostedTokenArrivesIntactAndTheServerMayStopInsideTheRequest()
        {
            var service = new SamlService();
            var server = RestServerFactory.CreateWwwFormRestServer(_port, service);
            string token = null;
            // The handler disposes the server inside the request, yet the POST still gets 200 and
            // the signed-in page; a later GET fails because nothing listens any more.
            service.OnSamlTokenReceived += posted =>
            {
                token = posted.SAMLResponse;
                server.Dispose();
            };
            server.Start();

            // The '+', '/' and '=' in the token must survive form encoding and decoding unchanged.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "ab+c/d==", ["RelayState"] = "x" });
            var answer = await _browser.PostAsync($"http://127.0.0.1:{_port}/saml", form);

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var page = await answer.Content.ReadAsStringAsync();
            Assert.Contains("You have been signed in.", page);
            Assert.DoesNotContain("[", page);
            Assert.Equal("ab+c/d==", token);
            await Assert.ThrowsAsync<HttpRequestException>(() => _browser.GetAsync($"http://127.0.0.1:{_port}/saml"));
        }

        [Theory]
        [InlineData("GET", "/saml", HttpStatusCode.MethodNotAllowed)]
        [InlineData("POST", "/other", HttpStatusCode.NotFound)]
        [InlineData("POST", "/saml/", HttpStatusCode.NoContent)]
        public async Task OtherMethodsAndPathsAreRefused(string method, string path, HttpStatusCode expected)
        {
            var server = RestServerFactory.CreateWwwFormRestServer(_port, new SamlService());
            server.Start();
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{_port}{path}");
                Assert.Equal(expected, (await _browser.SendAsync(request)).StatusCode);
            }
            finally
            {
                // Disposing in finally frees the port even when the assertion fails.
                server.Dispose();
            }
        }

        [Fact]
        public void StartOnATakenPortThrows()
        {
            var taken = new TcpListener(IPAddress.Loopback, _port);
            taken.Start();
            try
            {
                // The listener holds the port, so starting the server must throw SocketException
                // instead of failing silently.
                Assert.Throws<SocketException>(() => RestServerFactory.CreateWwwFormRestServer(_port, new SamlService()).Start());
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
