/*
 * Contract for device scripts. CheckScripts compares given checksums and also returns the scripts
 * already present through an out dictionary. SaveScripts stores downloaded files, and
 * RunDeviceScript runs a downloaded script with arguments and a timeout.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist);
        Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout);
    }
}
