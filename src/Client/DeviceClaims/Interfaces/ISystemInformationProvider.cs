/*
 * Contract supplying device facts: device and OS info, MAC addresses, admin and firewall state,
 * client version, locale, custom information as a ComparableDictionary, and idle time.
 */
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }

        Os OsInformation { get; }

        ComparableList MacAddresses { get; }

        bool IsAdmin();

        string GetClientVersion();

        string GetLocale();

        bool IsFirewallEnabled();

        ComparableDictionary GetCustomSystemInformation();

        int SystemIdleTime { get; }
    }
}
