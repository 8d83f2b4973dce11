using System;
using System.IO;
using Shared.Tests.Support;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// The start program in one mode on a free port with its own data folder (kept across
    /// restarts of the same instance).
    /// </summary>
    public sealed class CoreProcess : IDisposable
    {
        private StubProcess _process;
        private readonly string _mode;
        private readonly string _tun;

        public CoreProcess(string mode = "app", string tun = null, string data = null)
        {
            _mode = mode;
            _tun = tun ?? "127.0.0.1:" + StubProcess.FreePort();
            Data = data ?? Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
            Start();
        }

        public string Data { get; }
        public int Port { get; private set; }
        public StubProcess Process => _process;

        public void Start()
        {
            Port = StubProcess.FreePort();
            _process = new StubProcess("Host", _mode, "--port", Port.ToString(), "--data", Data, "--tun", _tun, "--log", "debug");
            if (_mode != "headless")
            {
                StubProcess.WaitForPort(Port);
            }
        }

        /// <summary>
        /// Ends the process with SIGTERM and waits for it.
        /// </summary>
        public bool Stop()
        {
            System.Diagnostics.Process.Start("kill", "-TERM " + _process.Process.Id).WaitForExit();
            var stopped = _process.Process.WaitForExit(20000);
            _process.Dispose();
            return stopped;
        }

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}
