using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Platform-neutral system information. The device id is a random id kept in the file
    /// "device-id" of the data directory, so it stays the same across runs; without a directory it
    /// is derived from the machine and user name. SystemIdleTime (seconds) is whatever was set.
    /// </summary>
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public DeviceInfo DeviceInfo { get; }
        public Os OsInformation { get; } = new Os();
        public ComparableList MacAddresses { get; } = new ComparableList();
        public int SystemIdleTime { get; set; }

        public NullSystemInformationProvider(string dataDirectory = null, int systemIdleTime = 0)
        {
            DeviceInfo = new DeviceInfo { DeviceId = LoadDeviceId(dataDirectory) };
            SystemIdleTime = systemIdleTime;
        }

        private static string LoadDeviceId(string dataDirectory)
        {
            if (dataDirectory == null)
            {
                var name = $"{Environment.MachineName}/{Environment.UserName}";
                return new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name))).ToString();
            }

            var path = Path.Combine(dataDirectory, "device-id");
            if (File.Exists(path))
            {
                var stored = File.ReadAllText(path).Trim();
                if (stored.Length > 0)
                {
                    return stored;
                }
            }

            Directory.CreateDirectory(dataDirectory);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(path, id);
            return id;
        }

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current()?.Version;
        }

        public string GetLocale()
        {
            return CultureInfo.CurrentUICulture.Name;
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new Dictionary<string, object>());
        }
    }
}
