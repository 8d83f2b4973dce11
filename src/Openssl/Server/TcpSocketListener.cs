using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Openssl.Server
{
    /// <summary>
    /// Accepts TCP clients on 127.0.0.1:port and raises OnConnectionOpen for each one on its own
    /// thread. A handler that throws (e.g. a refused handshake) closes only that client.
    /// </summary>
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly int _port;
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private TcpListener _listener;
        private int _disposed;

        public event ConnectionOpenDelegate OnConnectionOpen;

        /// <summary>
        /// quitOnConnectionLost is only reported here: the connection owner (LiveApp) acts on it.
        /// </summary>
        public TcpSocketListener(int port, string name, bool quitOnConnectionLost)
        {
            _port = port;
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        /// <summary>
        /// Binds at once (a taken port throws SocketException), then accepts on its own thread.
        /// </summary>
        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            _listener = listener;
            Log.Info($"{_name}: listening on 127.0.0.1:{_port} (quit on connection lost: {_quitOnConnectionLost})");
            LongThread.Run(() => AcceptLoop(listener), $"{_name} listener");
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    if (Volatile.Read(ref _disposed) == 0)
                    {
                        Log.Error($"{_name}: accepting failed: {e.Message}");
                    }
                    return;
                }
                var client = new TcpCommunication(socket);
                LongThread.Run(() => Open(client), $"{_name} client");
            }
        }

        private void Open(ICommunication client)
        {
            try
            {
                OnConnectionOpen?.Invoke(client);
            }
            catch (Exception e)
            {
                Log.Warn($"{_name}: connection refused: {e.Message}");
                client.Dispose();
            }
        }

        /// <summary>
        /// Stops accepting; connections already handed out stay open (their owner closes them).
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _listener?.Stop();
            }
        }
    }
}
