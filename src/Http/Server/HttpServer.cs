/*
 * Accepts clients on a long-running thread and serves each one on the thread pool.
 * HttpRequest.Read parses the request, the handler builds the answer, and the head and body are
 * written before the connection closes. Any exception while serving, including one from the
 * handler, is logged, and the connection is then closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Http.Server
{
    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1: one request per connection, answered with
    /// "Connection: close". Dispose only stops accepting, so a handler may dispose its own server
    /// and its answer is still written.
    /// </summary>
    public class HttpServer : IDisposable
    {
        /// <summary>
        /// Ten MiB, that is 10,485,760; a larger Content-Length is refused with 400.
        /// </summary>
        private const int MaxBodyLength = 10 * 1024 * 1024;
        /// <summary>
        /// A client that stalls for 30 seconds makes the read throw, and Serve logs the failure.
        /// </summary>
        private const int ReadTimeoutMs = 30000;
        private readonly TcpListener _listener;
        private readonly Func<HttpRequest, HttpResponse> _handler;

        internal HttpServer(int port, Func<HttpRequest, HttpResponse> handler)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _handler = handler;
        }

        /// <summary>
        /// Binds at once: a port in use throws SocketException.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            LongThread.Run(Accept, $"HTTP server {_listener.LocalEndpoint}");
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Dispose stops the listener, which makes this call throw and ends the loop.
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    Log.Debug("HTTP server has stopped.");
                    return;
                }

                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            // Disposing the client closes the connection after the answer, matching the
            // Connection: close header.
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = ReadTimeoutMs;
                    var request = HttpRequest.Read(stream, MaxBodyLength);
                    // A request that cannot be parsed gets 400 without the handler being called.
                    var response = request == null ? HttpResponse.Empty(400, "Bad Request") : _handler(request);
                    var body = Encoding.UTF8.GetBytes(response.Body ?? "");
                    var head = new StringBuilder($"HTTP/1.1 {response.Code.Code} {response.Reason}\r\n");
                    foreach (var header in response.Headers)
                    {
                        head.Append($"{header.Key}: {header.Value}\r\n");
                    }
                    // Content-Length counts UTF-8 bytes, not characters: a body of "é" is one
                    // character but two bytes.
                    head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
                    stream.Write(body);
                }
                catch (Exception e)
                {
                    Log.Warn($"HTTP request could not be served: {e.Message}");
                }
            }
        }
    }
}
