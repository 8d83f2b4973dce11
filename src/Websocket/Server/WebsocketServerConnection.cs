/*
 * Runs the server half of a websocket over an ICommunication. Start must come first: it reads
 * until the header's blank line, checks the upgrade request, answers with the accept hash, then
 * wraps the communication and any bytes past the header in a CommunicationStream for the framework
 * WebSocket. After that, ReadMessage joins frames into one UTF-8 text message and SendMessage
 * sends one under a lock; both block on the async calls and turn failures into IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Websocket.Server
{
    /// <summary>
    /// Server side of a websocket (RFC 6455) over a raw ICommunication: Start answers the HTTP
    /// upgrade, then each text message is one ReadMessage / SendMessage.
    /// </summary>
    public class WebsocketServerConnection : ITextMessageCommunication
    {
        /// <summary>
        /// The fixed GUID that RFC 6455 appends to the client's key before hashing to form
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int MaxHeaderSize = 8192;

        private readonly ICommunication _communication;
        private readonly string _name;
        private readonly object _sendLock = new object();
        private WebSocket _socket;

        public WebsocketServerConnection(ICommunication communication, string name)
        {
            _communication = communication;
            _name = name;
        }

        /// <summary>
        /// Reads the upgrade request and answers 101. A request that is not a websocket upgrade is
        /// answered 400 and throws IOException; the caller closes the connection.
        /// </summary>
        public void Start()
        {
            var received = new List<byte>();
            int end;
            while ((end = HeaderEnd(received)) < 0)
            {
                // The size is checked before each read, so the buffer can exceed MaxHeaderSize by
                // up to one chunk before Refuse throws and ends the loop.
                if (received.Count > MaxHeaderSize)
                {
                    Refuse("request header too large");
                }
                received.AddRange(_communication.Read());
            }

            var lines = Encoding.ASCII.GetString(received.GetRange(0, end).ToArray()).Split("\r\n");
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            if (!lines[0].StartsWith("GET ", StringComparison.Ordinal)
                || !headers.TryGetValue("Upgrade", out var upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                || !headers.TryGetValue("Sec-WebSocket-Key", out var key) || key.Length == 0)
            {
                Refuse($"not a websocket upgrade: '{lines[0]}'");
                return;
            }

            // For key K this is the base64 of SHA-1 over the ASCII of K followed by AcceptGuid,
            // the value the client checks.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            _communication.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                        $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));
            // end is the index of the blank line's first CR, so end + 4 is the first byte after
            // the header. A chunk may already hold frame bytes, and the stream hands these out
            // first.
            var rest = received.GetRange(end + 4, received.Count - end - 4).ToArray();
            _socket = WebSocket.CreateFromStream(new CommunicationStream(_communication, rest),
                new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
            Log.Debug($"{_name}: websocket opened");
        }

        private static int HeaderEnd(List<byte> data)
        {
            for (var i = 0; i + 3 < data.Count; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        private void Refuse(string reason)
        {
            _communication.Send(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
            throw new IOException($"{_name}: {reason}");
        }

        /// <summary>
        /// Blocks until a whole text message arrives. A close or binary frame, or a lost
        /// connection, throws IOException.
        /// </summary>
        public string ReadMessage()
        {
            // A text message longer than the buffer arrives over several receives, and each part
            // is appended here until EndOfMessage.
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = Guard(() => _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult());
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    throw new IOException($"{_name}: websocket {result.MessageType} frame, connection ends");
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    // GetBuffer may be longer than the data written, so only Length bytes are
                    // decoded.
                    return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                }
            }
        }

        public void SendMessage(string message)
        {
            var data = Encoding.UTF8.GetBytes(message);
            // WebSocket supports only one send at a time, so the lock keeps the frames of two
            // callers' messages from mixing.
            lock (_sendLock)
            {
                Guard(() => _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Any exception other than IOException is rewrapped as one with the same message, so
        /// callers catch a single type for every socket failure.
        /// </summary>
        private static T Guard<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception e) when (!(e is IOException))
            {
                throw new IOException(e.Message, e);
            }
        }

        private static void Guard(Action action)
        {
            Guard(() =>
            {
                action();
                return 0;
            });
        }

        /// <summary>
        /// Sends a close frame if it can (waiting at most a second), then closes the connection.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Wait(1000) stops waiting after a second without cancelling the close, and any
                // failure here is only logged.
                _socket?.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (Exception e)
            {
                Log.Debug($"{_name}: no close frame sent: {e.Message}");
            }
            // _socket stays null when Start threw or was never called, and then only the
            // communication is disposed.
            _socket?.Dispose();
            _communication.Dispose();
        }
    }
}
