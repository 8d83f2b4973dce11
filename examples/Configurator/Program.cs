using System;
using System.Threading;
using Shared.Base.Stream;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Openssl.Server;

namespace Examples.Configurator
{
    /// <summary>
    /// Configures a service-mode core over its service link (127.0.0.1:PORT, one JSON-RPC object
    /// a line): sets the controller URL and the login, prints the status as it changes until the
    /// service has signed in and connected, an error shows or the wait runs out, then leaves.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string Arg(string name, string fallback = null)
            {
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }

            if (Arg("--port") == null || Arg("--controller") == null || Arg("--user") == null)
            {
                Console.Error.WriteLine("usage: Configurator --port N --controller URL --user U --password P [--provider NAME] [--wait SECONDS]");
                return 2;
            }

            var tcp = new TcpCommunication("127.0.0.1", int.Parse(Arg("--port")));
            tcp.Connect();
            var changed = new AutoResetEvent(false);
            var rpc = new ClientLiveRpc { OnRootContractUpdated = _ => changed.Set() };
            using var connection = ClientLiveConnector.Connect(rpc, new TextLineStreamToMessageCommunication(tcp), false);
            new Thread(connection.Start) { IsBackground = true }.Start();
            var sender = new ClientLiveSender(connection);

            sender.SetControllerUrl(Arg("--controller"));
            sender.Login(Arg("--user"), Arg("--password", ""), Arg("--provider"));

            var deadline = DateTime.UtcNow.AddSeconds(int.Parse(Arg("--wait", "60")));
            string shown = null;
            LiveAppStatusContract status;
            while (true)
            {
                status = sender.GetAppStatus();
                var text = $"status '{status.Status}', signed in {status.LoggedIn}, message '{status.StatusMessage}', " +
                           $"error '{status.ErrorMessage}', {status.Tasks.Count} task(s)";
                if (text != shown)
                {
                    Console.WriteLine(shown = text);
                }
                if (status.LoggedIn && status.Status != "connecting" || !string.IsNullOrEmpty(status.ErrorMessage) || DateTime.UtcNow > deadline)
                {
                    break;
                }
                // A save push ends the wait early.
                changed.WaitOne(1000);
            }

            sender.Exit();
            return status.LoggedIn ? 0 : 1;
        }
    }
}
