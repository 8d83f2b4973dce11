/*
 * Keeps the latest per-site tunnel statuses and builds the SiteConfig sent to the tunnel side from
 * tokens, certificates, DNS settings and ringfence rules. The constructor subscribes to token,
 * certificate and controller events, and most of them lead to UpdateSiteConfig; Dispose removes
 * the same subscriptions. Assigning Sites compares old and new statuses to raise connect and
 * disconnect events, and it can set the certificate provider's force flag, which
 * RetrieveVpnCertificate reads. _internalLock guards the status set, the disconnected-gateway
 * buffer and config rebuilding, and event handlers run while the lock is held. Because Monitor
 * locks are reentrant, a handler on the same thread can call back in without deadlock.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        public bool FipsEnabled => _controllerApi.FipsEnabled;

        public event SiteConfigUpdated OnSiteConfigUpdated;
        public event VpndDisconnectedDelegate OnVpndDisconnected;
        public event VpndConnectedDelegate OnVpndConnected;
        public event FipsEnabledUpdated OnFipsEnabledUpdated;

        /// <summary>
        /// Only this class's own code reads the flag; other callers can write it. This class only
        /// ever sets it to true. While it is true, the Sites setter leaves the certificate force
        /// flag alone.
        /// </summary>
        public bool HasChangesToDeploy { private get; set; }

        /// <summary>
        /// Gateways reported as disconnected accumulate here until PopDisconnectedSites hands the
        /// whole batch over.
        /// </summary>
        private List<DisconnectedGateway> _disconnectedSites = new List<DisconnectedGateway>();

        private readonly object _internalLock = new object();

        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        private Components.Sites.Types.Sites _sites = new Components.Sites.Types.Sites();

        private SiteConfig _siteConfig;
        public SiteConfig SiteConfig
        {
            get => _siteConfig;
            // The setter always raises OnSiteConfigUpdated, including for null or an unchanged
            // value.
            set
            {
                _siteConfig = value;
                NotifyOnSiteConfigUpdated(value);
            }
        }

        public Components.Sites.Types.Sites Sites
        {
            get
            {
                lock (_internalLock)
                {
                    return _sites;
                }
            }
            set
            {
                lock (_internalLock)
                {
                    //If a status was up, and is now down, it means the TUN driver went down
                    foreach (var storedStatus in _sites.Statuses)
                    {
                        if (!value.Statuses.ContainsKey(storedStatus.Key))
                        {
                            continue;
                        }

                        var newStatus = value.Statuses[storedStatus.Key];

                        if (storedStatus.Value.SiteState == newStatus.SiteState)
                        {
                            continue;
                        }

                        // Leaving any state for Disconnected raises OnVpndDisconnected, and
                        // leaving Disconnected raises OnVpndConnected. A change between two other
                        // states, such as Up to some non-Disconnected state, raises nothing.
                        if (storedStatus.Value.SiteState != SiteState.Disconnected &&
                            newStatus.SiteState == SiteState.Disconnected)
                        {
                            Log.Info($"TUN failure on site '{storedStatus.Key}'. {newStatus.Error}");
                            if (OnVpndDisconnected != null)
                            {
                                OnVpndDisconnected(storedStatus.Key);
                            }
                        }
                        else if (storedStatus.Value.SiteState == SiteState.Disconnected && newStatus.SiteState != SiteState.Disconnected)
                        {
                            Log.Info($"TUN connected on site '{storedStatus.Key}'. {newStatus.Error}");
                            if (OnVpndConnected != null)
                            {
                                OnVpndConnected(storedStatus.Key);
                            }
                        }
                    }

                    // The new statuses are stored before the checks below, so those checks look at
                    // the new set.
                    _sites = value;

                    var certNotCompatibleSites = _sites.Statuses.Count(status => NeedsVpnCertificateRenewal(status.Value));
                    if (certNotCompatibleSites > 0)
                    {
                        Log.Info($"{certNotCompatibleSites} sites require VPN certificate renewal.");
                        /*If 50% of the certificates are not working, probably we didn't 
                        renew the vpn cert (e.g. because device claim changes) */
                        if (certNotCompatibleSites >= _sites.Statuses.Count / 2 && !HasChangesToDeploy)
                        {
                            Log.Info("VPN certificate is not compatible with at least half of the sites. Will renew the VPN certificate.");
                            Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
                            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                        }
                    }

                    // This check comes after the VPN check, so when both conditions hold,
                    // NextCaCert overwrites VpnCert.
                    if (_sites.Statuses.Any(status => status.Value.ErrorCode == (int) TunDriverError.CaCertificateMissing))
                    {
                        if (!HasChangesToDeploy)
                        {
                            Log.Info("TUN driver rejected the gateway certificate. Will check for the next CA certificate.");
                            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                        }
                    }

                    // All is true for an empty status set, so this message is also logged when
                    // there are no sites.
                    if (_sites.Statuses.All(status => status.Value.SiteState == SiteState.Up))
                    {
                        Log.Info("Connected and logged into all sites.");
                    }

                    // Each distinct error code is handled once, however many sites report it.
                    ParseSiteErrors(_sites.Statuses.Values);
                }
            }
        }

        public SiteStatusProvider(ControllerUrl controllerUrl, IdentityProvider identityProvider,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi, IUntrustedClaimsHandler untrustedClaimsHandler)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _tokenProvider = tokenProvider;
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;

            // Each handler added here is removed in Dispose; keep the two lists matched when
            // adding events.
            _controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
            _controllerApi.OnFipsEnabledChanged += HandleOnFipsEnabledUpdated;
            _tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
            _tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
        }

        /// <summary>
        /// A CA certificate change only marks pending changes and does not rebuild the config
        /// itself.
        /// </summary>
        private void HandleOnCaCertificateUpdated()
        {
            HasChangesToDeploy = true;
        }

        public void Dispose()
        {
            lock (_internalLock)
            {
                _controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
                _controllerApi.OnFipsEnabledChanged -= HandleOnFipsEnabledUpdated;
                _tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
                _tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfig;
                _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
                _certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
            }
        }

        private void ParseSiteErrors(IEnumerable<SiteStatus> siteStatuses)
        {
            var statusArray = siteStatuses as SiteStatus[] ?? siteStatuses.ToArray();
            var errorCodes = statusArray.Select(status => status.ErrorCode).Distinct();
            foreach (var errorCode in errorCodes)
            {
                ParseSiteError(errorCode);
            }
        }

        /// <summary>
        /// DisableTunDriver marks the entitlement tokens as expiring and starts the scheduled
        /// device-claim update. IntegrityCheckFailure is only logged, and all other codes are
        /// ignored.
        /// </summary>
        private void ParseSiteError(int errorCode)
        {
            Log.Trace($"errorCode '{errorCode}'");
            switch (errorCode)
            {
                case (int)TunDriverError.DisableTunDriver:
                    Log.Info("Device IP address has changed. Will update entitlement tokens.");
                    _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
                    _untrustedClaimsHandler.StartScheduledDeviceClaimUpdate();
                    break;
                case (int)TunDriverError.IntegrityCheckFailure:
                    Log.Info("Integrity check failed. Client will reconnect.");
                    break;
                default:
                    break;
            }
        }

        private void HandleOnFipsEnabledUpdated(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());
            // Only a switch to enabled is passed on to listeners; a switch to disabled is just
            // logged.
            if (fipsEnabled)
            {
                OnFipsEnabledUpdated?.Invoke();
            }
        }

        /// <summary>
        /// A site counts toward VPN certificate renewal only for the bad, revoked or expired
        /// certificate codes.
        /// </summary>
        private bool NeedsVpnCertificateRenewal(SiteStatus status)
        {
            return (TunDriverError) status.ErrorCode == TunDriverError.BadCertificate ||
                   (TunDriverError) status.ErrorCode == TunDriverError.CertificateRevoked ||
                   (TunDriverError) status.ErrorCode == TunDriverError.CertificateExpired;
        }

        public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway)
        {
            lock (_internalLock)
            {
                _disconnectedSites.Add(disconnectedGateway);
            }
        }

        /// <summary>
        /// The caller takes over the existing list and a new empty list replaces it, so later
        /// additions never change the returned batch. With nothing buffered, an empty list is
        /// returned rather than null.
        /// </summary>
        public List<DisconnectedGateway> PopDisconnectedSites()
        {
            lock (_internalLock)
            {
                var result = _disconnectedSites;
                _disconnectedSites = new List<DisconnectedGateway>();
                return result;
            }
        }

        /// <summary>
        /// True only when the claims token has expired, an identity provider exists, and that
        /// provider needs UI action.
        /// </summary>
        public bool WaitForTokenReAuthentication()
        {
            return _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                   _identityProvider != null && _identityProvider.RequireUiAction();
        }

        /// <summary>
        /// Matches the signature of events that pass an argument; the argument is ignored.
        /// </summary>
        private void UpdateSiteConfig(object obj)
        {
            UpdateSiteConfig();
        }

        public void UpdateSiteConfig()
        {
            lock (_internalLock)
            {
                // Without a claims token or authorization data, no config is built and
                // HasChangesToDeploy is left as it was.
                if (_tokenProvider.ClaimsToken == null ||
                    _tokenProvider.AuthorizationData == null ||
                    _controllerApi == null)
                {
                    return;
                }

                HasChangesToDeploy = true;

                var sites = new List<Site>();
                // While re-authentication is pending, a config with no sites is still published,
                // carrying the current certificates, DNS settings and rules.
                if (!WaitForTokenReAuthentication())
                {
                    foreach (var entitlementToken in _tokenProvider.AuthorizationData.Tokens)
                    {
                        var spaConfig = _certificateProvider.GetSpa(entitlementToken).ToSpaConfig();
                        var site = SiteParser.CreateSite(entitlementToken, spaConfig);
                        sites.Add(site);
                    }
                }

                var controllers = new List<string>();

                if (_controllerUrl != null)
                {
                    var currentHost = _controllerUrl.Url.Host;

                    // IpV6 hosts need brackets
                    if (currentHost.Contains(":") && !currentHost.Contains("["))
                    {
                        currentHost = $"[{currentHost}]";
                    }

                    currentHost = $"{currentHost}:{_controllerUrl.Url.Port}";
                    controllers.Add(currentHost);
                }

                var ringfenceRules = new List<RingfenceContract>();

                // Rules are flattened to one contract per action, so a rule with three actions
                // yields three contracts sharing its name. Ports fall back to Types when Ports is
                // null.
                foreach (var authorizationDataRingfenceRule in _tokenProvider.AuthorizationData.RingfenceRules)
                {
                    foreach (var action in authorizationDataRingfenceRule.Actions)
                    {
                        ringfenceRules.Add(new RingfenceContract
                        {
                            Name = authorizationDataRingfenceRule.Name,
                            Action = action.Action,
                            Direction = action.Direction,
                            Protocol = action.Protocol,
                            Hosts = action.Hosts,
                            Ports = action.Ports ?? action.Types
                        });
                    }
                }

                // Assigning through the property raises OnSiteConfigUpdated while the lock is
                // still held. The TamperProofing setting drives both VerifyFirewall and
                // VerifyRoutes.
                SiteConfig = new SiteConfig(sites)
                {
                    CaCert = _certificateProvider.CaCertificate,
                    ClientCertificateP12 = _certificateProvider.VpnCertificate,
                    DnsServers = _controllerApi.DnsSettings.DnsServers,
                    DnsSearchDomains = _controllerApi.DnsSettings.DnsSearchDomains,
                    BlockLocalDnsRequests = _controllerApi.DnsSettings.BlockLocalDnsRequests,
                    RingfenceRules = ringfenceRules,
                    VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
                    VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
                    Controllers = controllers
                };
            }
        }

        private void NotifyOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            Log.Debug(siteConfig?.ToString());
            OnSiteConfigUpdated?.Invoke(siteConfig);
        }
    }
}
