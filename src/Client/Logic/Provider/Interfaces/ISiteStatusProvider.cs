/*
 * Shares site state between logic parts: the site config and sites, the FIPS flag, and
 * disconnected gateways, which are added one at a time and read back as a list by
 * PopDisconnectedSites. Events report config, FIPS and per-site tunnel changes, and
 * HasChangesToDeploy can only be set.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISiteStatusProvider
    {
        bool FipsEnabled { get; }
        event SiteConfigUpdated OnSiteConfigUpdated;
        event VpndDisconnectedDelegate OnVpndDisconnected;
        event VpndConnectedDelegate OnVpndConnected;
        event FipsEnabledUpdated OnFipsEnabledUpdated;
        bool HasChangesToDeploy { set; }
        SiteConfig SiteConfig { get; set; }
        Sites Sites { get; set; }
        void AddDisconnectedSites(DisconnectedGateway disconnectedGateway);
        List<DisconnectedGateway> PopDisconnectedSites();
        bool WaitForTokenReAuthentication();
        void UpdateSiteConfig();
    }
}
