// Stand-in for the tunnel driver: the separate process the client core hands its site configuration
// to. Runs one real VpnProxySite per configured site (TLS to the gateway through the managed shim)
// and speaks line JSON on 127.0.0.1: per TCP connection the first line is
// {"channel":id,"url":url,"version":N}. Channel "tun" is the driver channel (messages in Driver);
// any other channel id names a site (a "/gateway" suffix is ignored) and relays that site's gateway
// JSON-RPC, one message a line, both ways.
// Args: --port N [--api-version N (default 1)]. Prints "listening on 127.0.0.1:N", then events.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.TunDriver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var portIndex = Array.IndexOf(args, "--port");
            var versionIndex = Array.IndexOf(args, "--api-version");
            if (portIndex < 0 || portIndex + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: --port N [--api-version N]");
                return 2;
            }
            var driver = new Driver(versionIndex >= 0 ? int.Parse(args[versionIndex + 1]) : 1);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[portIndex + 1]));
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{args[portIndex + 1]}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => driver.Serve(client)) { IsBackground = true }.Start();
            }
        }
    }
}
