/*
 * Central store between the logic that asks for user input and the UI that shows it. It keeps the
 * connection status, display name, status message, services, entitlements, ringfence rules and tun
 * settings, and each setter stores the value and raises a matching event. Providers add and remove
 * IAction requests with RequestNewInput and RemoveRequest. The consumer reads a copy of them with
 * GetPendingConsumerActions after OnPendingConsumerActionsUpdated fires. Consumer commands such as
 * Logout, Shutdown or SetLocale are only forwarded as events. ShouldNotifyConsumer gates the state
 * notifications but not those command events.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// IsLoggedIn is true only for Connected, Connecting, NoneConnected and PartiallyConnected.
    /// IsDisconnected is true only for NotLoggedIn and Disconnecting. Idle, and any other status,
    /// counts as neither.
    /// </summary>
    public static class ConnectionStatusExtensions
    {
        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                case ConnectionStatus.Connected:
                case ConnectionStatus.Connecting:
                case ConnectionStatus.NoneConnected:
                case ConnectionStatus.PartiallyConnected:
                    return true;
            }

            return false;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            return ( connectionStatus == ConnectionStatus.NotLoggedIn || connectionStatus == ConnectionStatus.Disconnecting );
        }

        public static bool IsIdle(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Idle;
        }
    }

    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider
    {
        /// <summary>
        /// Backing field for HasPendingVersionUpdate, whose setter raises OnPendingUpdateChanged
        /// only when the value actually flips.
        /// </summary>
        private bool _hasPendingVersionUpdate;
        /// <summary>
        /// When false, the Notify methods return early, but values are still stored. Turning it
        /// back on replays nothing except what SendCurrentState re-raises. Command events such as
        /// OnLogout or OnShutdown ignore this flag.
        /// </summary>
        public bool ShouldNotifyConsumer { get; set; }

        private string _displayName = "";
        private string _statusMessage = "";
        private ConnectionStatus _status = ConnectionStatus.Idle;
        private List<VpnService> _services = new List<VpnService>();
        private List<LiveEntitlementsInfo> _entitlements = new List<LiveEntitlementsInfo>();
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        private LiveTunServiceContract _tunServiceSettings = new LiveTunServiceContract();
        /// <summary>
        /// Pending actions in the order they were requested. RequestNewInput checks Contains first,
        /// so the same action is listed once.
        /// </summary>
        private readonly List<IAction> _actions;

        public AppSettings AppSettings { get; set; }

        public event OnPendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event OnConnectionStatusDelegate OnConnectionStatus;
        public event DisplayNameUpdatedDelegate OnDisplayNameUpdated;
        public event StatusMessageUpdatedDelegate OnStatusMessageUpdated;
        public event ServiceUpdatedDelegate OnServiceUpdated;
        public event EntitlementUpdatedDelegate OnEntitlementUpdated;
        public event SettingsUpdatedDelegate OnSettingsUpdated;
        public event EncodedMimeUrlInvokedDelegate OnEncodedMimeUrlInvoked;
        public event OnLocaleInvokedDelegate OnLocaleInvoked;
        public event OnReinitializeConnectionsDelegate OnReinitializeConnections;
        public event OnCleanUpStateDelegate OnCleanUpState;
        public event TunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;
        public event OnConfirmVersionUpdateDelegate OnConfirmVersionUpdateInvoked;
        public event OnPendingUpdateDelegate OnPendingUpdateChanged;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public string IdentityProviderName { get; set; }
        public Uri ControllerUrl { get; set; }
        public string OneTimeCaFingerprint { get; set; }
        public bool DeviceRingfence { get; set; }
        public string TunIp4 { get; set; }
        public string TunIp6 { get; set; }

        public ActionCenter()
        {
            _actions = new List<IAction>();
            ShouldNotifyConsumer = true;
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyOnDisplayNameUpdated(_displayName);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOnStatusMessageUpdated(_statusMessage);
            }
        }
        public ConnectionStatus ConnectionStatus
        {
            get => _status;
            // The status message is cleared through the field, so OnStatusMessageUpdated does not
            // fire for that clearing. Only OnConnectionStatus is raised, and only on a real
            // change.
            set
            {
                if (_status == value)
                {
                    return;
                }
                Log.Debug($"New connection status '{_status}'");
                _statusMessage = "";
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }

        public bool HasPendingVersionUpdate
        {
            get => _hasPendingVersionUpdate;
            set
            {
                if (_hasPendingVersionUpdate == value)
                {
                    return;
                }
                _hasPendingVersionUpdate = value;
                OnPendingUpdateChanged?.Invoke();
            }
        }

        public List<VpnService> Services
        {
            get => _services;
            // The setter swaps the whole list. Changing items in the returned list raises no
            // event.
            set
            {
                _services = value;
                NotifyOnServiceUpdated();
            }
        }

        public List<LiveEntitlementsInfo> Entitlements
        {
            get => _entitlements;
            set
            {
                _entitlements = value;
                NotifyOnEntitlementUpdated();
            }
        }

        public List<RingfenceRuleContract> RingfenceRules
        {
            get => _ringfenceRules;
            // Shares OnEntitlementUpdated with Entitlements; there is no separate ringfence event.
            set
            {
                _ringfenceRules = value;
                NotifyOnEntitlementUpdated();
            }
        }

        public LiveTunServiceContract TunServiceSettings
        {
            get => _tunServiceSettings;
            set
            {
                _tunServiceSettings = value;
                NotifyOnTunServiceSettingsChanged();
            }
        }
        /// <summary>
        /// Re-raises only the pending-actions event. Status, name, services and settings are not
        /// re-sent.
        /// </summary>
        public void SendCurrentState()
        {
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Services are reset through the field, so OnServiceUpdated does not fire. Running
        /// OtpAction tasks are stopped. The actions are dropped without Finish, so their own State
        /// is left as it was, and one pending-actions event follows.
        /// </summary>
        public void CleanUp()
        {
            _services = new List<VpnService>();
            foreach (var action in _actions)
            {
                ( action as OtpAction )?.StopTask();
            }
            _actions.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        /// <summary>
        /// Only raises OnCleanUpState; the values stored here stay untouched.
        /// </summary>
        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Log.Debug("[Logout]");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown()
        {
            Log.Debug("[Shutdown]");
            NotifyOnShutdown();
        }

        public void WipeData()
        {
            Log.Debug("[WipeData]");
            NotifyOnWipeData();
        }

        public void Ready()
        {
            Log.Debug("[Ready]");
            NotifyOnReady();
        }

        /// <summary>
        /// AppSettings must be assigned before this is called, otherwise the assignment throws a
        /// NullReferenceException.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetEncodedMimeUrl(string url)
        {
            OnEncodedMimeUrlInvoked?.Invoke(url);
        }

        public void SetLocale(string locale)
        {
            OnLocaleInvoked?.Invoke(locale);
        }

        public void ConfirmVersionUpdate()
        {
            OnConfirmVersionUpdateInvoked?.Invoke();
        }

        public void ReinitializeConnections()
        {
            OnReinitializeConnections?.Invoke();
        }

        /// <summary>
        /// Returns a new list, so callers can iterate while actions are added or removed here. The
        /// action objects themselves are shared.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            Log.Debug("[GetPendingConsumerActions]");
            return new List<IAction>(_actions);
        }

        #region Private Class Logic
        /// <summary>
        /// Changed stays true only while the notification below runs, so subscribers can tell a
        /// remedy action was re-requested. For example, an action in UserInputReceived after Submit
        /// goes back to WaitingForUserInput, which raises its OnStateUpdated, and then the center
        /// raises OnPendingConsumerActionsUpdated.
        /// </summary>
        public void RequestNewInput(IAction action)
        {
            if (action is IRemedyAction remedyAction)
            {
                remedyAction.Changed = true;
            }


            if (!_actions.Contains(action))
            {
                AddAction(action);
            }

            Log.Debug("[RequestNewInput: RequestNewInput]");
            action.WaitForUserInput();
            NotifyActionUpdated(action);
            if (action is IRemedyAction a)
            {
                a.Changed = false;
            }
        }

        public bool Exists(IAction action)
        {
            return _actions.Exists(existingAction => existingAction == action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            Log.Debug("[CreateActionRequest: ConsumerAction]");
            RemoveAction(action, silent);
        }

        /// <summary>
        /// Each action's contract is built only to compare its Type. Matches are collected first
        /// and removed afterwards, because removing inside the foreach would change the list during
        /// enumeration and throw. Each removal finishes its action and raises its own notification.
        /// </summary>
        public void RemoveRequestWithType(string actionType)
        {
            Log.Debug($"[RemoveRequestWithType: {actionType}]");
            var toRemove = new List<IAction>();
            foreach (var action in _actions)
            {
                if (action.CreateContract("1").Type == actionType)
                {
                    toRemove.Add(action);
                }
            }

            foreach (var action in toRemove)
            {
                RemoveAction(action);
            }
        }

        /// <summary>
        /// A null action raises nothing.
        /// </summary>
        private void NotifyActionUpdated(IAction action)
        {
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void AddAction(IAction action)
        {
            _actions.Add(action);
        }

        /// <summary>
        /// An action that is not listed is ignored. A removed action is always finished, which sets
        /// it to Done and fires its OnStateUpdated. silent only skips the center's pending-actions
        /// event.
        /// </summary>
        private void RemoveAction(IAction action, bool silent = false)
        {
            if (!ActionAlreadyExist(action))
            {
                return;
            }

            try
            {
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed");
                return;
            }

            action.Finish();
            if (silent)
            {
                return;
            }

            NotifyActionUpdated(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            return _actions.Contains(action);
        }

        private void NotifyOnShutdown()
        {
            OnShutdown?.Invoke();
        }

        private void NotifyOnWipeData()
        {
            OnWipeData?.Invoke();
        }

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        private void NotifyOnReady()
        {
            Log.Debug("[NotifyOnReady]");
            OnReady?.Invoke();
        }
        private void NotifyOnPendingConsumerActionsUpdated()
        {
            // The trace line is written even when notification is switched off.
            Log.Trace($"Should notify set to '{ShouldNotifyConsumer}'");
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnDisplayNameUpdated(string displayName)
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnDisplayNameUpdated]");
            OnDisplayNameUpdated?.Invoke(displayName);
        }

        private void NotifyOnStatusMessageUpdated(string statusMessage)
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnStatusMessageUpdated]");
            OnStatusMessageUpdated?.Invoke(statusMessage);
        }

        private void NotifyOnServiceUpdated()
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnServiceUpdated]");
            OnServiceUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated()
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnEntitlementUpdated]");
            OnEntitlementUpdated?.Invoke();
        }

        private void NotifyOnTunServiceSettingsChanged()
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("NotifyOnTunServiceSettingsChanged");
            OnTunDriverSettingsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            if (!ShouldNotifyConsumer)
                return;
            Log.Debug("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
        #endregion
    }
}
