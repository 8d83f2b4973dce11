using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            throw new NotImplementedException();
        }
        public Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            throw new NotImplementedException();
        }
        public Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout)
        {
            throw new NotImplementedException();
        }
    }
}
