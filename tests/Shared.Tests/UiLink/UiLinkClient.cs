using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;

namespace Shared.Tests.UiLink
{
    /// <summary>
    /// A UI's end of the UI link: a ClientWebSocket carrying one JSON-RPC text message per frame.
    /// Reads give up after 10 s.
    /// </summary>
    public sealed class UiLinkClient : ITextMessageCommunication
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly int _readSeconds;

        /// <summary>
        /// readSeconds: how long ReadMessage waits; a read that times out aborts the socket.
        /// </summary>
        public UiLinkClient(int port, int readSeconds = 10)
        {
            _readSeconds = readSeconds;
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), Deadline()).GetAwaiter().GetResult();
        }

        private static CancellationToken Deadline(int seconds = 10) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

        public void SendMessage(string message)
        {
            _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, Deadline()).GetAwaiter().GetResult();
        }

        public string ReadMessage()
        {
            var buffer = new byte[1 << 20];
            var count = 0;
            var deadline = Deadline(_readSeconds);
            while (true)
            {
                var result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), deadline).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new IOException("closed by the core");
                }
                count += result.Count;
                if (result.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(buffer, 0, count);
                }
            }
        }

        /// <summary>
        /// Sends one raw message and returns the next message received.
        /// </summary>
        public JObject Ask(string message)
        {
            SendMessage(message);
            return JObject.Parse(ReadMessage());
        }

        public JObject Call(string method, string parameters = null)
        {
            return Ask($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\"{(parameters == null ? "" : ",\"params\":" + parameters)}}}");
        }

        public void Dispose()
        {
            try
            {
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", Deadline()).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // the core may have closed first
            }
            _socket.Dispose();
        }
    }
}
