using System;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public DeviceInfo DeviceInfo { get; set; }
        public Os OsInformation { get; set; }
        public ComparableList MacAddresses { get; set; }
        public int SystemIdleTime { get; set; }
        public bool IsAdmin()
        {
            throw new NotImplementedException();
        }
        public string GetClientVersion()
        {
            throw new NotImplementedException();
        }
        public string GetLocale()
        {
            throw new NotImplementedException();
        }
        public bool IsFirewallEnabled()
        {
            throw new NotImplementedException();
        }
        public ComparableDictionary GetCustomSystemInformation()
        {
            throw new NotImplementedException();
        }
    }
}
