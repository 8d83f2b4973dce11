/*
 * Runs a stub program, or the host build, as a child dotnet process for integration tests. It
 * gathers each stdout and stderr line so a test can wait for a particular line, and it can wait
 * for a TCP port to accept connections. FreePort hands out distinct loopback ports from a shared
 * counter. Dispose kills the whole process tree and releases the Process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Shared.Tests.Support
{
    /// <summary>
    /// Starts one of the stand-ins in stubs/ (or the start program) as a process and stops it on
    /// Dispose. Output lines are kept so a test can wait for one.
    /// </summary>
    public sealed class StubProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// WaitForLine removes lines from here as it scans, so a line taken by one wait cannot be
        /// found by a later one. Output keeps every line, so failure messages can show everything.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public static string RepositoryRoot
        {
            get
            {
                // Walks up from the test binaries' folder until it finds the folder that holds
                // Security.sln.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Security.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>
        /// name: Controller, Gateway or TunDriver (a folder of stubs/), or Host for the start program.
        /// </summary>
        public StubProcess(string name, params string[] args)
        {
            // For a base directory such as …/bin/Debug/net10.0/, trimming the trailing separator
            // and taking Parent gives "Debug". The same configuration is then used to find the
            // stub builds.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            // Host maps to src/bin/<configuration>/net10.0/Shared.dll. Any other name maps to
            // stubs/<name>/bin/<configuration>/net10.0/<name>.dll.
            var dll = name == "Host"
                ? Path.Combine(RepositoryRoot, "src", "bin", configuration, "net10.0", "Shared.dll")
                : Path.Combine(RepositoryRoot, "stubs", name, "bin", configuration, "net10.0", name + ".dll");
            // Redirecting the streams requires UseShellExecute to be false.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as its own entry, so arguments containing spaces
            // need no quoting.
            start.ArgumentList.Add(dll);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            _process = Process.Start(start);
            // Data is null once a stream closes, so that end marker is not stored as a line.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) Keep(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Keep(e.Data); };
            // Asynchronous reading starts only after both handlers are attached, so no early line
            // is missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public Process Process => _process;

        /// <summary>
        /// Called on the process event threads; both collections are thread-safe.
        /// </summary>
        private void Keep(string line)
        {
            Output.Enqueue(line);
            _lines.Add(line);
        }

        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Waits for an output line containing text and returns it.
        /// </summary>
        public string WaitForLine(string text, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // Lines that do not match are discarded. The 200 ms take timeout lets the loop
                // recheck the deadline while no output arrives.
                if (_lines.TryTake(out var line, 200) && line.Contains(text))
                {
                    return line;
                }
            }
            throw new TimeoutException($"No line with '{text}'. Output:\n{string.Join("\n", Output)}");
        }

        /// <summary>
        /// A random start between 20000 and 23999 makes separate test processes less likely to hand
        /// out the same ports.
        /// </summary>
        private static int _nextPort = 20000 + Random.Shared.Next(4000);

        /// <summary>
        /// A free port below the system's ephemeral range (where outgoing connections would take it), each handed out once.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                // Interlocked.Increment gives concurrent callers distinct numbers, so the first
                // port handed out is the start value plus one.
                var port = Interlocked.Increment(ref _nextPort);
                try
                {
                    // A successful start and stop shows the port could be bound right now. A
                    // SocketException skips to the next number.
                    var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public static void WaitForPort(int port, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    // A successful connection means something is listening. A refused connection
                    // retries every 100 ms until the deadline.
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"Nothing listens on port {port}.");
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    // Kill(true) also ends child processes. WaitForExit gives them up to 10
                    // seconds to go.
                    _process.Kill(true);
                    _process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            // InvalidOperationException from the exit check or the kill is ignored, so the Process
            // object is always disposed.
            _process.Dispose();
        }
    }
}
