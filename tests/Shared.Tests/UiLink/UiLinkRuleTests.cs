/*
 * Exercises the core's UI link rules end to end. Each test gets a fresh listener on its own free
 * port, because xUnit builds a new instance per test and disposes it afterwards. The listener's
 * ActionCenter records every requested locale and counts shutdowns, so tests can check side
 * effects as well as replies. Tests connect one or more UiLinkClients, or the UI-side connector
 * stack, and compare answers against JSON-RPC 2.0 error codes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.Rpc;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.UiLink
{
    /// <summary>
    /// Rules of the UI link, through a real TcpServiceListener on a free port.
    /// </summary>
    public sealed class UiLinkRuleTests : IDisposable
    {
        private readonly int _port = StubProcess.FreePort();
        private readonly ActionCenter _actionCenter = new ActionCenter { AppSettings = new AppSettings() };
        private readonly TcpServiceListener _listener;
        /// <summary>
        /// The queue keeps invocations in arrival order, which the notification test depends on.
        /// </summary>
        private readonly ConcurrentQueue<string> _locales = new ConcurrentQueue<string>();
        private int _shutdowns;

        public UiLinkRuleTests()
        {
            // Handlers are attached before Start, so no request can arrive unrecorded.
            _actionCenter.OnLocaleInvoked += locale => _locales.Enqueue(locale);
            _actionCenter.OnShutdown += () => Interlocked.Increment(ref _shutdowns);
            _listener = new TcpServiceListener(_actionCenter, _port, false);
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Dispose();
        }

        /// <summary>
        /// Named parameters match case-insensitively ("LOCALE"), positional and bare values bind to
        /// the single parameter, and a JSON null or missing params both pass null.
        /// </summary>
        [Theory]
        [InlineData("{\"locale\":\"de\"}", "de")]
        [InlineData("{\"LOCALE\":\"de\"}", "de")]
        [InlineData("[\"de\"]", "de")]
        [InlineData("\"de\"", "de")]
        [InlineData("null", null)]
        [InlineData(null, null)]
        public void ParamsBindByNameByPositionAsBareValueOrDefault(string parameters, string expected)
        {
            using var ui = new UiLinkClient(_port);
            var answer = ui.Call("setLocale", parameters);
            Assert.Equal(1, (int)answer["id"]);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, answer["result"].Type);
            // Exactly one invocation per request; a duplicate would add a second entry.
            Assert.Equal(new[] { expected }, _locales.ToArray());
        }

        /// <summary>
        /// Codes are the JSON-RPC 2.0 ones. -32601 also covers ToString, so inherited .NET members
        /// are not callable. The -32602 cases are an object where a bool is expected, too many
        /// positional arguments, and a string where an object is expected.
        /// </summary>
        [Theory]
        [InlineData("not json", -32700)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1}", -32600)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"noSuchMethod\"}", -32601)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ToString\"}", -32601)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"setAutoStart\",\"params\":{\"autostart\":{\"a\":1}}}", -32602)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"setAutoStart\",\"params\":[true,false]}", -32602)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"setTaskResult\",\"params\":{\"id\":\"7\",\"result\":\"text\"}}", -32602)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"setTaskResult\",\"params\":{\"id\":\"7\",\"result\":{}}}", -32603)]
        public void BadRequestsAreAnsweredWithTheirErrorCode(string message, int code)
        {
            using var ui = new UiLinkClient(_port);
            var answer = ui.Ask(message);
            Assert.Equal(code, (int)answer["error"]["code"]);
            // The internal error carries the failure text of the missing task 7.
            if (code == -32603)
            {
                Assert.Equal("Could not find task:7", (string)answer["error"]["message"]);
            }
        }

        /// <summary>
        /// A request without an id gets no reply; if it did, Ask would read that reply instead of
        /// the id 2 answer. The queue order shows "fr" ran before "nl".
        /// </summary>
        [Fact]
        public void NotificationsRunInOrderWithoutAnswer()
        {
            using var ui = new UiLinkClient(_port);
            ui.SendMessage("{\"jsonrpc\":\"2.0\",\"method\":\"setLocale\",\"params\":[\"fr\"]}");
            var answer = ui.Ask("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"setLocale\",\"params\":[\"nl\"]}");
            Assert.Equal(2, (int)answer["id"]);
            Assert.Equal(new[] { "fr", "nl" }, _locales.ToArray());
        }

        [Fact]
        public void MainOnlyMethodsAreRefusedOnOtherConnectionsUntilANewConnectionTakesTheFreedSlot()
        {
            // Not in a using block, because it is disposed partway through to free the main slot.
            var main = new UiLinkClient(_port);
            using var second = new UiLinkClient(_port);
            Assert.Equal(-32000, (int)second.Call("shutdown")["error"]["code"]);
            Assert.Equal(0, _shutdowns);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, main.Call("setLocale", "\"de\"")["result"].Type);

            main.Dispose();
            var isMain = false;
            // The slot frees some time after the close, so this retries for up to 50 × 100 ms,
            // about 5 s. Each refused attempt disposes its connection.
            for (var i = 0; i < 50 && !isMain; i++)
            {
                using var next = new UiLinkClient(_port);
                // A null error means shutdown ran, so this connection holds the main slot.
                isMain = next.Call("shutdown")["error"] == null;
                if (!isMain)
                {
                    Thread.Sleep(100);
                }
            }
            Assert.True(isMain);
            Assert.Equal(1, _shutdowns);
            // Freeing the slot does not promote an already open connection; only the newly
            // connected one took it.
            Assert.Equal(-32000, (int)second.Call("shutdown")["error"]["code"]);
        }

        [Fact]
        public void PlainHttpRequestIsRefusedAndOnlyThatClientClosed()
        {
            using (var tcp = new TcpClient("127.0.0.1", _port))
            {
                var stream = tcp.GetStream();
                stream.ReadTimeout = 10000;
                stream.Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
                // ReadToEnd returns only after the server closes this socket, and ReadTimeout
                // bounds that wait to 10 s.
                var reply = new StreamReader(stream).ReadToEnd();
                Assert.StartsWith("HTTP/1.1 400", reply);
            }
            // The listener keeps serving WebSocket clients after refusing the HTTP one.
            using var ui = new UiLinkClient(_port);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, ui.Call("setLocale", "\"de\"")["result"].Type);
        }

        [Fact]
        public void UiSideConnectionRequestsAndGetsErrorsAsRpcException()
        {
            var ready = 0;
            _actionCenter.OnReady += () => Interlocked.Increment(ref ready);
            var connection = ClientLiveConnector.Connect(new ClientLiveRpc(), new UiLinkClient(_port), false);
            // Start runs the receive loop, so it needs its own thread while the test thread sends.
            new Thread(connection.Start) { IsBackground = true }.Start();
            var sender = new ClientLiveSender(connection);

            sender.Ready();
            // Checked right after Ready returns, so the OnReady handler must already have run by
            // then.
            Assert.Equal(1, ready);
            // The core answers SetControllerUrl with method not found, which the sender raises as
            // an RpcException carrying that code.
            Assert.Equal(-32601, Assert.Throws<RpcException>(() => sender.SetControllerUrl("https://controller")).Code);
            connection.Dispose();
            Assert.Throws<IOException>(() => sender.Ready());
        }
    }
}
