using System;
using Shared.Openssl;

namespace Shared.Vpn
{
    public class ProxyTunDevice
    {
        public void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode errorCode, int protocolVersion)
        {
            throw new NotImplementedException();
        }
        public void SendTo(string siteName, string message)
        {
            throw new NotImplementedException();
        }
        public void AddSiteRoute(long proxySiteId, string route)
        {
            throw new NotImplementedException();
        }
        public void RemoveSiteRoute(long proxySiteId, string route)
        {
            throw new NotImplementedException();
        }
    }
}
