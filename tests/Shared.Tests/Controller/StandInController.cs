using System;
using System.IO;
using Shared.Tests.Support;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// The controller stand-in on a free port with a fresh data folder.
    /// </summary>
    public sealed class StandInController : IDisposable
    {
        private readonly StubProcess _process;

        public StandInController()
        {
            _process = new StubProcess("Controller", "--port", StubProcess.FreePort().ToString(), "--data", Dir);
            Url = _process.WaitForLine("listening on ").Substring("listening on ".Length);
            UrlConfig = _process.WaitForLine("url config: ").Substring("url config: ".Length);
        }

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }

        /// <summary>
        /// The address with the CA fingerprint and default provider in its path.
        /// </summary>
        public string UrlConfig { get; }

        public void Dispose()
        {
            _process.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
