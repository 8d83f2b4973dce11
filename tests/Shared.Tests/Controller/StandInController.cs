using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Tests.Support;

namespace Shared.Tests.Controller
{
    /// <summary>
    /// The controller stand-in on a free port with a fresh data folder.
    /// </summary>
    public sealed class StandInController : IDisposable
    {
        private readonly StubProcess _process;

        public StandInController() : this(StubProcess.FreePort())
        {
        }

        internal StandInController(int port)
        {
            _process = new StubProcess("Controller", "--port", port.ToString(), "--data", Dir);
            Url = _process.WaitForLine("listening on ").Substring("listening on ".Length);
            UrlConfig = _process.WaitForLine("url config: ").Substring("url config: ".Length);
        }

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }

        /// <summary>
        /// The address with the CA fingerprint and default provider in its path.
        /// </summary>
        public string UrlConfig { get; }

        /// <summary>
        /// Changes the data file, which the stand-in reads again on every request.
        /// </summary>
        public void Change(Action<JObject> change)
        {
            var file = Path.Combine(Dir, "controller.json");
            var data = JObject.Parse(File.ReadAllText(file));
            change(data);
            File.WriteAllText(file, data.ToString());
        }

        public void Dispose()
        {
            _process.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
