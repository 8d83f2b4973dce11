using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    using Shared.Client.Logic.Components.Sites.Types;

    /// <summary>
    /// Drives one GatewayLogic per site the tunnel driver reports connected (Connected or Up: the
    /// gateway sends READY only after the login), keyed by site name.
    /// </summary>
    public class SitesLogic
    {
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly Dictionary<string, IGatewayLogic> _gateways = new Dictionary<string, IGatewayLogic>();

        public SitesLogic(ISiteStatusProvider siteStatusProvider, IGatewayLogicFactory gatewayLogicFactory)
        {
            _siteStatusProvider = siteStatusProvider;
            _gatewayLogicFactory = gatewayLogicFactory;
            // The driver reconnects a dropped site at once, often before the next synchronisation
            // sees it down, so the drop itself ends the site's gateway logic and the next one logs
            // in again.
            _siteStatusProvider.OnVpndDisconnected += site =>
            {
                lock (_gateways)
                {
                    if (_gateways.ContainsKey(site))
                    {
                        Remove(site);
                    }
                }
            };
        }

        public LogicStatus Status
        {
            get
            {
                lock (_gateways)
                {
                    return _gateways.Values.All(gateway => gateway.Status == LogicStatus.Idle) ? LogicStatus.Idle : LogicStatus.Working;
                }
            }
        }

        /// <summary>
        /// Connected = the driver link is up, the site is Up and its gateway logic has logged in.
        /// One entry per site of the current site config, in its order.
        /// </summary>
        public List<VpnService> GetServices(bool connected)
        {
            var statuses = _siteStatusProvider.Sites.Statuses;
            lock (_gateways)
            {
                return (_siteStatusProvider.SiteConfig?.Sites ?? new List<Site>()).Select(site =>
                {
                    statuses.TryGetValue(site.Name, out var status);
                    _gateways.TryGetValue(site.Name, out var gateway);
                    var up = connected && status?.SiteState == SiteState.Up && gateway?.Status == LogicStatus.Idle;
                    return new VpnService { Name = site.Name, Connected = up, ConnectedGateway = up ? status.GatewayId : null };
                }).ToList();
            }
        }

        public void SynchronizeSites(Sites sites, Time currentTime)
        {
            lock (_gateways)
            {
                foreach (var entry in _gateways.ToList())
                {
                    sites.Statuses.TryGetValue(entry.Key, out var status);
                    if (status == null || status.SiteState == SiteState.Disconnected || status.GatewayId != entry.Value.GatewayName)
                    {
                        Log.Info($"Site '{entry.Key}' left gateway '{entry.Value.GatewayName}'.");
                        Remove(entry.Key);
                    }
                }

                foreach (var entry in sites.Statuses)
                {
                    if (entry.Value.SiteState == SiteState.Disconnected || entry.Value.GatewayId == null || _gateways.ContainsKey(entry.Key))
                    {
                        continue;
                    }
                    // null: the site or gateway is not in the current entitlement tokens.
                    var gateway = _gatewayLogicFactory.CreateGatewayLogic(entry.Value.ProtocolVersion, entry.Key, entry.Value.GatewayId);
                    if (gateway != null)
                    {
                        Log.Info($"Site '{entry.Key}' connected through gateway '{entry.Value.GatewayId}'.");
                        _gateways[entry.Key] = gateway;
                    }
                }

                foreach (var gateway in _gateways.Values)
                {
                    try
                    {
                        gateway.Process(currentTime);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Gateway '{gateway.GatewayName}' failed: {e}");
                    }
                }
            }
        }

        private void Remove(string site)
        {
            try
            {
                _gateways[site].Dispose();
            }
            catch (Exception e)
            {
                Log.Warn($"Closing gateway of site '{site}' failed: {e.Message}");
            }
            _gateways.Remove(site);
        }

        public void Dispose()
        {
            lock (_gateways)
            {
                foreach (var site in _gateways.Keys.ToList())
                {
                    Remove(site);
                }
            }
        }
    }
}
