/*
 * Tests ControlChannelClient with the test class itself serving as its ITextMessageCommunication.
 * Lines queued in _toClient are what the client reads, and whatever the client writes lands in
 * _fromClient. The handler is built on fakes for tokens, site status and remedies, so the effects
 * of gateway requests show up as recorded calls or stored property values. Client requests go out
 * as JSON-RPC, and the tests answer them by echoing the request id. Gateway-side requests are
 * injected the same way, and the client's reply is read back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Tunnel
{
    public sealed class ControlChannelTests : ITextMessageCommunication
    {
        private readonly BlockingCollection<string> _toClient = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _fromClient = new BlockingCollection<string>();
        private readonly Fake<ITokenProvider> _tokens = Fake<ITokenProvider>.New();
        private readonly Fake<ISiteStatusProvider> _sites = Fake<ISiteStatusProvider>.New();
        private readonly Fake<IRemedyConsumer> _remedies = Fake<IRemedyConsumer>.New();
        private readonly ControlChannelClient _client;

        public ControlChannelTests()
        {
            // The 3 appears as the version in the login parameters checked below.
            _client = new ControlChannelClient(this, new ControlChannelHandler("site", "gw", _remedies.Object, _tokens.Object, _sites.Object), 3, 30);
        }

        public void SendMessage(string message) => _fromClient.Add(message);

        /// <summary>
        /// Blocks until a line arrives. After CompleteAdding, an empty queue makes TryTake return
        /// false, which becomes the IOException the client sees as a closed channel.
        /// </summary>
        public string ReadMessage() => _toClient.TryTake(out var line, -1) ? line : throw new IOException("closed");

        /// <summary>
        /// Completing the inbound queue ends the client's reads; the pending-request test calls
        /// this directly to close the channel.
        /// </summary>
        public void Dispose() => _toClient.CompleteAdding();

        private JObject Sent()
        {
            // Waits up to 5 seconds for the client's next outgoing message.
            Assert.True(_fromClient.TryTake(out var message, 5000), "Nothing sent.");
            return JObject.Parse(message);
        }

        [Theory]
        [InlineData(0, null)]
        [InlineData(-32001, typeof(ClaimsTokenNeedsRefreshException))]
        [InlineData(-32002, typeof(NewClaimsTokenRequiredException))]
        [InlineData(-32003, typeof(NewEntitlementTokenRequiredException))]
        [InlineData(-32004, typeof(SessionNotFoundException))]
        [InlineData(-32005, typeof(UntrustedClaimsTokenInvalidException))]
        [InlineData(-32006, typeof(ApiVersionIncompatibleException))]
        [InlineData(-32603, typeof(OperationFailedException))]
        public void AnswersBecomeResultOrException(int code, Type expected)
        {
            var request = _client.BeginLogin(null, null, null);
            var sent = Sent();
            Assert.Equal("login", (string)sent["method"]);
            // With null arguments, the login parameters carry only the version.
            Assert.Equal("{\"version\":3}", sent["params"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.False(request.ResultCollected());

            // Code 0 builds a success result; any other code builds an error object. Echoing the
            // sent id ties the answer to this request.
            var answer = code == 0 ? "\"result\":{\"status\":\"TunnelUp\"}" : $"\"error\":{{\"code\":{code},\"message\":\"m\"}}";
            _toClient.Add($"{{\"jsonrpc\":\"2.0\",{answer},\"id\":{sent["id"]}}}");
            request.WaitForResult();
            Assert.True(request.ResultCollected());
            // Record.Exception gives null when GetResult succeeds, which matches the null in the
            // success row. That row also requires the result to be true.
            Assert.Equal(expected, Record.Exception(() => Assert.True(request.GetResult()))?.GetType());
        }

        [Fact]
        public void PendingRequestEndsWithTheChannelOrItsTimeout()
        {
            // A handler with a zero timeout is expected to be collected at once and to fail with
            // IOException.
            var timedOut = new ControlChannelRequestHandler<bool>(0);
            Assert.True(timedOut.ResultCollected());
            Assert.IsType<IOException>(Record.Exception(() => timedOut.GetResult()));

            var request = _client.BeginUpdateTokens(null, null, null);
            Assert.Equal("update-tokens", (string)Sent()["method"]);
            // This answer carries an id that matches no request, so it must not complete the
            // request. Closing the channel is what ends it, with IOException and a Disconnected
            // connection.
            _toClient.Add("{\"jsonrpc\":\"2.0\",\"result\":{\"status\":\"TunnelUp\"},\"id\":13377331}");
            Dispose();
            request.WaitForResult();
            Assert.IsType<IOException>(Record.Exception(() => request.GetResult()));
            Assert.Equal(Connection.Disconnected, _client.Connection);
        }

        [Fact]
        public void GatewayRequestsAreAnsweredAndHandedOn()
        {
            // Injects a request as the gateway would send it, checks that the reply has the same
            // id, and returns the reply's result or, if it has none, its error code.
            JToken Ask(string method, string parameters, int id)
            {
                _toClient.Add($"{{\"jsonrpc\":\"2.0\",\"method\":\"{method}\",\"params\":{parameters},\"id\":{id}}}");
                var answer = Sent();
                Assert.Equal(id, (int)answer["id"]);
                return answer["result"] ?? answer["error"]["code"];
            }

            Assert.True((bool)Ask("session-removed", "{\"reason\":\"admin\"}", 1));
            // The disconnected entry uses the site and gateway ids given to the handler in the
            // constructor.
            var removed = (DisconnectedGateway)_sites.Calls.Single(c => c.Name == "AddDisconnectedSites").Args[0];
            Assert.Equal(("site", "gw"), (removed.SiteId, removed.GatewayId));

            Ask("token-renewal", "{\"tokenId\":\"t\"}", 2);
            // Renewal is expected to mark the claims token NeedsRefresh. Revocation is expected to
            // mark it Expiring and pass the token id and seconds left on.
            Assert.Equal(TokenValidity.NeedsRefresh, _tokens.Values["ClaimsTokenValidity"]);
            Ask("token-revocation", "{\"tokenId\":\"t\",\"secondsLeft\":60}", 3);
            Assert.Equal(TokenValidity.Expiring, _tokens.Values["ClaimsTokenValidity"]);
            Assert.Equal(new object[] { "t", 60 }, _tokens.Calls.Single(c => c.Name == "SetRevocationTime").Args);

            Ask("otp", "{\"message\":\"code?\",\"seed\":true}", 4);
            // Single also proves that no earlier request reached the remedy consumer.
            var remedy = _remedies.Calls.Single().Args;
            Assert.Equal(("site", "gw", ControlChannelType.OtpWithSeed), (remedy[0], remedy[1], ((RemedyOtp)remedy[2]).Type));
            // An unknown method gets the JSON-RPC error code -32601.
            Assert.Equal(-32601, (int)Ask("no-such", "{}", 5));
        }
    }
}
