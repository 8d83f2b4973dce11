/*
 * The logic's side of the action center: it sets the state the consumer reads and receives the
 * consumer's commands as events (shutdown, logout, ready, wipe data, settings, locale, URL,
 * version confirmation, reinitialize). RequestNewInput, RemoveRequest and RemoveRequestWithType
 * manage the pending actions.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IActionCenterProvider
    {
        /// <summary>
        /// A settable flag named for whether the consumer gets notified; its effect is decided by
        /// implementations.
        /// </summary>
        bool ShouldNotifyConsumer { get; set; }
        AppSettings AppSettings { get; set; }
        ConnectionStatus ConnectionStatus { get; set; }
        string DisplayName { get; set; }
        string StatusMessage { get; set; }
        string IdentityProviderName { get; set; }
        Uri ControllerUrl { get; set; }
        string OneTimeCaFingerprint { get; set; }
        bool HasPendingVersionUpdate { get; set; }
        bool DeviceRingfence { get; set; }
        List<VpnService> Services { get; set; }
        List<LiveEntitlementsInfo> Entitlements { get; set; }
        List<RingfenceRuleContract> RingfenceRules { get; set; }
        LiveTunServiceContract TunServiceSettings { get; set; }
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event SettingsUpdatedDelegate OnSettingsUpdated;
        event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        event OnLocaleInvokedDelegate OnLocaleInvoked;
        event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        event OnCleanUpStateDelegate OnCleanUpState;
        void SendCurrentState();
        void CleanUp();
        void RequestNewInput(IAction action);
        /// <summary>
        /// The silent parameter defaults to false.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
        void RemoveRequestWithType(string actionType);
    }
}
