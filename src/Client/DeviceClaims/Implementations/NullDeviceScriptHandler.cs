/*
 * Stands in where device scripts are not supported. Each check reports nothing missing and nothing
 * present, so UntrustedClaimsHandler downloads and runs no scripts, and its "scripts" claim stays
 * an empty object.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Runs no device scripts: nothing to download, nothing saved, every run answers null.
    /// </summary>
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            // Both dictionaries are new and empty, so callers can enumerate them without null
            // checks.
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// The download task is returned unawaited and never observed.
        /// </summary>
        public Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            return Task.CompletedTask;
        }

        public Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout)
        {
            return Task.FromResult<string>(null);
        }
    }
}
