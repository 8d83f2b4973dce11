/*
 * Site states a VpnProxySite reports to the tunnel driver through SetSiteStatus.
 */
namespace Shared.Vpn
{
    public enum TunSiteStatus
    {
        Connected,
        Up,
        Down,
    }
}
