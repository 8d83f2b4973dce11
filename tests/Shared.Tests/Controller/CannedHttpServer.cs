/*
 * Runs an HttpListener on a free loopback port and answers every request through the answer
 * callback, which receives the path with its query string. A background task handles the requests
 * one after another until Dispose closes the listener.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Shared.Tests.Support;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// A plain HTTP server on 127.0.0.1 answering each path with (status, JSON body, Location).
    /// </summary>
    internal sealed class CannedHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public CannedHttpServer(Func<string, (int status, string body, string location)> answer)
        {
            Url = $"http://127.0.0.1:{StubProcess.FreePort()}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    var (status, body, location) = answer(context.Request.Url.PathAndQuery);
                    context.Response.StatusCode = status;
                    context.Response.RedirectLocation = location;
                    // The body is sent as UTF-8, and the response is closed without blocking.
                    context.Response.Close(Encoding.UTF8.GetBytes(body), false);
                }
            });
        }

        public string Url { get; }

        public void Dispose()
        {
            // Closing the listener stops IsListening, which ends the serving loop.
            _listener.Close();
        }
    }
}
