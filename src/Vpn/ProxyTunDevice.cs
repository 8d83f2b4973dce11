using Shared.Openssl;

namespace Shared.Vpn
{
    /// <summary>
    /// What a VpnProxySite reports to the tunnel driver hosting it: site status, gateway JSON-RPC
    /// for the client's control channel of that site, and dynamic routes.
    /// </summary>
    public abstract class ProxyTunDevice
    {
        public abstract void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode errorCode, int protocolVersion);

        public abstract void SendTo(string siteName, string message);

        public abstract void AddSiteRoute(long proxySiteId, string route);

        public abstract void RemoveSiteRoute(long proxySiteId, string route);
    }
}
