/*
 * The consumer's side of the action center: read-only state (settings, connection status, display
 * name, status message, identity provider, controller URL, services, entitlements, ringfence
 * rules, tunnel settings) with events announcing changes, plus commands. It mirrors
 * IActionCenterProvider, which holds the same state as settable properties and exposes events
 * named after these commands, such as OnLogout, OnReady and OnReinitializeConnections.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IActionCenterConsumer
    {
        AppSettings AppSettings { get; }
        ConnectionStatus ConnectionStatus { get; }
        string DisplayName { get; }
        string StatusMessage { get; }
        string IdentityProviderName { get; }
        Uri ControllerUrl { get; }
        bool HasPendingVersionUpdate { get; }
        List<VpnService> Services { get; }
        List<LiveEntitlementsInfo> Entitlements { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        LiveTunServiceContract TunServiceSettings { get; }
        event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event OnConnectionStatusDelegate OnConnectionStatus;
        event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        event ServiceUpdatedDelegate OnServiceUpdated;
        event EntitlementUpdatedDelegate OnEntitlementUpdated;
        event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        event OnPendingUpdateDelegate OnPendingUpdateChanged;
        /// <summary>
        /// Returns the actions currently waiting for the consumer; OnPendingConsumerActionsUpdated
        /// announces changes to that set.
        /// </summary>
        List<IAction> GetPendingConsumerActions();
        void Ready();
        /// <summary>
        /// A bare Logout() passes no error message and clearCredentials true.
        /// </summary>
        void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true);
        void Shutdown();
        void WipeData();
        void SetAutoStart(bool autoStart);
        void SetEncodedMimeUrl(string url);
        void SetLocale(string locale);
        void ConfirmVersionUpdate();
        void ReinitializeConnections();
    }
}
