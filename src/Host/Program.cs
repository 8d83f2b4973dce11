/*
 * Builds one settings manager, secure storage and configuration over the data folder, and hands
 * them to a LogicFactory together with the tunnel address. It then runs the object for the chosen
 * mode until that returns. The signal handlers call whichever stop action the current mode has
 * set. Main returns 0 after the mode ends, and 2 for an unknown mode.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;

namespace Shared.Host
{
    /// <summary>
    /// Starts the core: `app` (default) serves a UI over a websocket on --port, `service` is
    /// configured from outside over line JSON-RPC on --port, `headless` signs in from the stored
    /// configuration alone. Options: --data DIR (settings and secure storage), --tun HOST:PORT
    /// (the tunnel driver), --log LEVEL. SIGINT and SIGTERM end it cleanly. The device idle time
    /// (seconds) is read from the file "idle-seconds" in the data folder, 0 without it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The mode is the first argument unless that argument is an option, so "--port 9000"
            // alone starts app.
            var mode = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "app";
            if (mode != "app" && mode != "service" && mode != "headless")
            {
                Console.Error.WriteLine($"Unknown mode '{mode}'. Modes: app, service, headless.");
                return 2;
            }

            var data = Option(args, "--data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "security-client");
            // A port that is not a number makes int.Parse throw before anything starts.
            var port = int.Parse(Option(args, "--port") ?? "9870");
            var tun = Option(args, "--tun") ?? "127.0.0.1:9871";
            if (Option(args, "--log") is string level)
            {
                // The level name is matched ignoring case; an unknown name throws.
                Log.Level = Enum.Parse<LogLevel>(level, true);
            }

            Directory.CreateDirectory(data);
            // Service and headless both count as service for the settings.
            var settings = new FileSettingsManager(data) { IsService = mode != "app" };
            var storage = new FileSecureStorage(data);
            var idle = Path.Combine(data, "idle-seconds");
            var configuration = new AppConfiguration(settings, storage)
            {
                SystemInformationProvider = new NullSystemInformationProvider(data, File.Exists(idle) ? int.Parse(File.ReadAllText(idle)) : 0)
            };
            var logicFactory = new LogicFactory(configuration, new TunCommunicationFactory(tun));
            var actionCenter = logicFactory.ActionCenter;
            // The signal handler calls through this variable, so the modes below can replace it;
            // app keeps ActionCenter.Shutdown.
            System.Action stop = actionCenter.Shutdown;
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);

            void OnStopSignal(PosixSignalContext context)
            {
                // Cancelling the default signal handling keeps the process alive, so the mode can
                // stop, its using blocks can dispose and Main can return normally.
                context.Cancel = true;
                Log.Info($"Stopping on {context.Signal}.");
                stop();
            }

            switch (mode)
            {
                case "service":
                    using (var service = new ServiceApp(actionCenter, new TcpServiceServerFactory(port), new FileConfiguratorManager(data, storage), logicFactory))
                    {
                        stop = service.Stopping;
                        Log.Info($"Service link on 127.0.0.1:{port}");
                        service.StartService(true);
                    }
                    break;
                case "headless":
                    using (var headless = new HeadlessClient(logicFactory, actionCenter, new FileConfiguratorManager(data, storage)))
                    {
                        stop = headless.Stop;
                        headless.RunUntilExit();
                    }
                    break;
                default:
                    using (var app = new App(logicFactory, new TcpServiceListenerFactory(actionCenter, port, false)))
                    {
                        Log.Info($"UI link on ws://127.0.0.1:{port}/");
                        app.RunUntilExit();
                    }
                    break;
            }

            Log.Info("Stopped.");
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            // Takes the argument after the first occurrence of the name. A name given last has no
            // value and yields null, so the caller's default applies.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
