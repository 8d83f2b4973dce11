using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// File and process checks through .NET. A missing file gives -1, DateTime.MinValue or null.
    /// The registry is read on Windows only (false/null elsewhere); services are not queried (no
    /// service API is referenced), so they report not running.
    /// </summary>
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        public long FileSize(string filePath)
        {
            var info = new FileInfo(filePath);
            return info.Exists ? info.Length : -1;
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public DateTime FileCreated(string filePath)
        {
            return File.Exists(filePath) ? File.GetCreationTimeUtc(filePath) : DateTime.MinValue;
        }

        public DateTime FileUpdated(string filePath)
        {
            return File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : DateTime.MinValue;
        }

        public string FileVersion(string filePath)
        {
            return File.Exists(filePath) ? FileVersionInfo.GetVersionInfo(filePath).FileVersion : null;
        }

        public string FileSHA512(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using (var stream = File.OpenRead(filePath))
            {
                return Convert.ToHexString(SHA512.HashData(stream));
            }
        }

        public bool ProcessRunning(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        public ComparableList ProcessList()
        {
            var processes = Process.GetProcesses();
            var names = processes.Select(p => p.ProcessName).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return new ComparableList(names);
        }

        public bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public ComparableList ServiceList()
        {
            return new ComparableList();
        }

        /// <summary>
        /// path is a full key name such as "HKEY_LOCAL_MACHINE\Software\Vendor".
        /// </summary>
        public bool RegExists(string path)
        {
            return OperatingSystem.IsWindows() && Registry.GetValue(path, "", "") != null;
        }

        /// <summary>
        /// path is a full key name followed by the value name, e.g. "HKEY_CURRENT_USER\Software\Vendor\Version".
        /// </summary>
        public string RegQuery(string path)
        {
            var split = path.LastIndexOf('\\');
            if (!OperatingSystem.IsWindows() || split < 0)
            {
                return null;
            }
            return Registry.GetValue(path.Substring(0, split), path.Substring(split + 1), null)?.ToString();
        }
    }
}
