/*
 * Supplies test doubles for the tunnel tests. Fake<T> is a DispatchProxy that stands in for any
 * interface: it keeps values passed to property setters, reads them back from getters, and records
 * every other call. Fakes builds a real SiteStatusProvider on top of fakes. LineServer is a
 * loopback TCP endpoint that exchanges newline-terminated JSON with the connection it last
 * accepted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Xunit;

namespace Shared.Tests.Tunnel
{
    /// <summary>
    /// Any interface: property sets are kept and read back, other calls recorded (defaults returned).
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        public ConcurrentDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();
        public ConcurrentQueue<(string Name, object[] Args)> Calls { get; } = new ConcurrentQueue<(string, object[])>();
        public T Object => (T)(object)this;

        /// <summary>
        /// Create builds a proxy that implements T. The cast exposes Values and Calls, and Object
        /// gives the same instance back as T.
        /// </summary>
        public static Fake<T> New() => (Fake<T>)(object)Create<T, Fake<T>>();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Strips the four-character accessor prefix, so "set_Status" becomes "Status".
            // Math.Min avoids throwing on names shorter than four characters.
            var name = method.Name.Substring(Math.Min(4, method.Name.Length));
            if (method.Name.StartsWith("set_"))
            {
                return Values[name] = args[0];
            }
            // A getter with no stored value is recorded in Calls under its accessor name, for
            // example "get_Status", and returns the default.
            if (method.Name.StartsWith("get_") && Values.TryGetValue(name, out var value))
            {
                return value;
            }
            Calls.Enqueue((method.Name, args));
            // Value types get their default instance, such as 0, false or a zeroed struct.
            // Reference types and void get null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    public static class Fakes
    {
        public static SiteStatusProvider SiteStatusProvider(Fake<ICertificateProvider> certificates, Fake<ITokenProvider> tokens)
        {
            var claims = Fake<IUntrustedClaimsHandler>.New().Object;
            var api = new ControllerApi(Fake<ISecureStorage>.New().Object, certificates.Object, tokens.Object, claims, 5);
            return new SiteStatusProvider(null, null, tokens.Object, certificates.Object, api, claims);
        }
    }

    /// <summary>
    /// The driver's end of the "tun" channel: the last accepted connection, JSON lines both ways.
    /// </summary>
    public sealed class LineServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port then reads from the bound endpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private StreamReader _reader;

        public LineServer() => _listener.Start();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Accept()
        {
            // Waits up to 10 seconds for the next client and makes it the current connection.
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "The client did not connect.");
            _client = accept.Result;
            // The receive timeout makes a Read with no incoming line fail after 10 seconds instead
            // of blocking forever.
            _client.ReceiveTimeout = 10000;
            _reader = new StreamReader(_client.GetStream());
        }

        public JObject Read() => JObject.Parse(_reader.ReadLine());

        public void Send(string line) => _client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes(line + "\n"));

        /// <summary>
        /// Closes only the current connection; the listener stays open so the logic can reconnect
        /// and be accepted again.
        /// </summary>
        public void Drop() => _client.Dispose();

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }
}
