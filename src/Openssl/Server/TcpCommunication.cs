using System;
using System.IO;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Openssl.Server
{
    /// <summary>
    /// Byte transport over one TCP socket: an accepted one, or a client socket opened by Connect.
    /// Read blocks for at least one byte and throws IOException at the end of the stream.
    /// </summary>
    public class TcpCommunication : ICommunication
    {
        private readonly object _sendLock = new object();
        private readonly byte[] _buffer = new byte[16384];
        private readonly string _host;
        private readonly int _port;
        private Socket _socket;
        private NetworkStream _stream;

        public TcpCommunication(Socket socket)
        {
            _socket = socket;
            _stream = new NetworkStream(socket, true);
        }

        public TcpCommunication(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Opens the client socket to ipAddress (or the host given at construction); does nothing
        /// when already connected.
        /// </summary>
        public void Connect(string ipAddress = null)
        {
            if (_stream != null)
            {
                return;
            }
            var client = new TcpClient();
            client.Connect(ipAddress ?? _host, _port);
            _socket = client.Client;
            _stream = client.GetStream();
        }

        public void Send(byte[] data)
        {
            lock (_sendLock)
            {
                Guard(() => Stream().Write(data, 0, data.Length));
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            var read = 0;
            Guard(() => read = Stream().Read(_buffer, 0, _buffer.Length));
            if (read == 0)
            {
                throw new IOException("Connection closed by the peer");
            }
            return _buffer.AsSpan(0, read).ToArray();
        }

        private NetworkStream Stream()
        {
            return _stream ?? throw new IOException("Not connected");
        }

        /// <summary>
        /// Use after Dispose reports IOException, like any other lost connection.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (ObjectDisposedException e)
            {
                throw new IOException("Connection closed", e);
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _socket?.Dispose();
        }
    }
}
