/*
 * Runs the client's sign-in and connection lifecycle as a state machine that a single polling loop
 * drives. Start calls Process every LogicTimeout milliseconds. Each tick first applies any state
 * queued by event handlers, then lets the current IInternalState do its work. Every transition
 * goes through InternalState.DoTransition, which checks that the move is valid, then calls
 * DiscardState for the old state and PrepareState for the new one, so the login, tunnel,
 * controller, sites and idle sub-logics are created and released together with their state. Token
 * and action-center events either write UI-facing properties directly or queue a state for the
 * next tick, while ShouldNotifyConsumer is switched off and on around batches of updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Version;
using IdleState = Shared.Client.Logic.IdleState;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Result of GetConnectedSites, which counts how many of the current services report
        /// Connected.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        private LoginLogic _loginLogic;
        private TunDriverLogic _tunDriverLogic;
        private readonly RemedyLogicFactory _remedyLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private ActionLifeCycleLogic _actionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;

        /// <summary>
        /// Milliseconds passed to Thread.Sleep between loop ticks. It is read once from
        /// TimeoutSettings.LogicTimeout in the constructor, so later settings changes do not affect
        /// a running loop.
        /// </summary>
        private readonly int _processLoopWait;

        private bool _disposing;
        /// <summary>
        /// Set by HandleOnLogout and read later by ProcessDisconnecting, so the choice made at
        /// logout time decides whether credentials and the certificate are removed.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus and consumed once at the end of the next Process tick.
        /// </summary>
        private bool _updateConnectionStatus;
        /// <summary>
        /// Passed to the login factory. Logout sets it to false and nothing in this class sets it
        /// back, so after the first logout every later sign-in runs without auto-login.
        /// </summary>
        private bool _shouldAutoLogin = true;

        private IInternalState _internalState;
        /// <summary>
        /// Written by event handlers and taken at the start of each tick. Only the most recent
        /// write survives: a second logout or login request made before the tick replaces the
        /// first.
        /// </summary>
        private IInternalState _queuedState;
        private List<VpnService> _currentServices = new List<VpnService>();

        private ControllerLogic _controllerLogic;

        private bool _keepRunning = true;

        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;

        /// <summary>
        /// Error set by HandleOnLogout, handed to the login logic on the next login tick, then
        /// cleared so it is shown only once.
        /// </summary>
        private ErrorMessage _loginErrorMessage;
        private LoginData _loginData;
        /// <summary>
        /// URL received while no login logic exists. It is held here and consumed by the next
        /// PrepareState for LoggingInState.
        /// </summary>
        private string _mimeUrl;

        /// <summary>
        /// Idle only when the tunnel, controller and sites logic all report Idle. The fold starts
        /// at Idle and stays Idle only while both the accumulator and the next status are Idle. For
        /// example, Idle, Working, Idle yields Working.
        /// </summary>
        public LogicStatus Status =>
            new [] {_tunDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status}
                .Aggregate(LogicStatus.Idle, (acc, status) => new[] {acc, status}.All(s => s == LogicStatus.Idle) ? LogicStatus.Idle : LogicStatus.Working);


        /// <summary>
        /// Unpacks the settings manager, secure storage and platform tools from the app
        /// configuration and forwards everything else unchanged.
        /// </summary>
        public BusinessLogic(LoginLogicFactory loginLogicFactory,
                             TunDriverLogicFactory tunDriverLogicFactory,
                             RemedyLogicFactory remedyLogicFactory,
                             ControllerLogicFactory controllerLogicFactory,
                             SitesLogicFactory sitesLogicFactory,
                             SiteStatusProviderFactory siteStatusProviderFactory,
                             ClientIdleLogicFactory clientIdleLogicFactory,
                             AppConfiguration appConfig,
                             UserApprovalLogic userApprovalLogic,
                             IVersionUpdateLogic versionUpdateLogic,
                             ITokenProvider tokenProvider,
                             IActionCenterProvider actionCenterProvider,
                             ICertificateProvider certificateProvider,
                             ISystemInformationProvider systemInformationProvider,
                             bool waitForReady = true)
            : this(loginLogicFactory,
                   tunDriverLogicFactory,
                   remedyLogicFactory,
                   controllerLogicFactory,
                   sitesLogicFactory,
                   siteStatusProviderFactory,
                   clientIdleLogicFactory,
                   appConfig.SettingsManager,
                   appConfig.SecureStorage,
                   appConfig.PlatformTools,
                   userApprovalLogic,
                   versionUpdateLogic,
                   tokenProvider,
                   actionCenterProvider,
                   certificateProvider,
                   systemInformationProvider,
                   waitForReady)
        {
        }

        public BusinessLogic(LoginLogicFactory loginLogicFactory,
                             TunDriverLogicFactory tunDriverLogicFactory,
                             RemedyLogicFactory remedyLogicFactory,
                             ControllerLogicFactory controllerLogicFactory,
                             SitesLogicFactory sitesLogicFactory,
                             SiteStatusProviderFactory siteStatusProviderFactory,
                             ClientIdleLogicFactory clientIdleLogicFactory,
                             ISettingsManager settingsManager,
                             ISecureStorage secureStorage,
                             IPlatformTools platformTools,
                             UserApprovalLogic userApprovalLogic,
                             IVersionUpdateLogic versionUpdateLogic,
                             ITokenProvider tokenProvider,
                             IActionCenterProvider actionCenterProvider,
                             ICertificateProvider certificateProvider,
                             ISystemInformationProvider systemInformationProvider,
                             bool waitForReady = true)
        {
            _loginLogicFactory = loginLogicFactory;
            _tunDriverLogicFactory = tunDriverLogicFactory;
            _remedyLogicFactory = remedyLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;

            _userApprovalLogic = userApprovalLogic;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;
            _systemInformationProvider = systemInformationProvider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _platformTools = platformTools;

            // The constructor gives _internalState a value before the UpdateInternalState call
            // below, because that call asks the current state to approve the transition.
            _internalState = new IdleState(this);

            // Initial login data. It is rebuilt each time LoggingInState is prepared.
            _loginData = new LoginData(systemInformationProvider.DeviceInfo);
            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            // Every subscription made here and below is removed again in Dispose.
            tokenProvider.OnClaimsTokenUpdated += TokenProviderOnClaimsTokenUpdated;
            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;

            //Handling events from UI:
            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnEncodedMimeUrlInvoked += HandleOnEncodedMimeUrlInvoked;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnReinitializeConnections += HandleOnReinitializeConnections;
            actionCenterProvider.OnConfirmVersionUpdateInvoked += HandleOnConfirmVersionUpdateInvoked;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;

            // Seeds the UI settings with the stored AutoStart value. HandleOnSettingsUpdate writes
            // changes back.
            actionCenterProvider.AppSettings = new AppSettings
            {
                AutoStart = settingsManager.AutoStart
            };

            // With waitForReady the client stays idle until HandleOnReady queues LoggingInState.
            // Without it, the transition to LoggingInState is requested immediately, which creates
            // the login logic during construction.
            var internalState = waitForReady ? (IInternalState) new IdleState(this) : new LoggingInState(this);
            UpdateInternalState(internalState);
        }


        private void TokenProviderOnClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            // A null token is ignored, so the last display name stays in place.
            if (claimsToken != null)
            {
                UpdateDisplayName(claimsToken.Info.FirstName, claimsToken.Info.LastName, claimsToken.Info.Username);
            }
        }

        /// <summary>
        /// Builds the display name as the first name plus a space, then the last name, falling back
        /// to the username only when both are empty. "Jo","Smith" gives "Jo Smith", "Jo","" gives
        /// "Jo " with a trailing space, and "","" with "jsmith" gives "jsmith".
        /// </summary>
        private void UpdateDisplayName(string firstName, string lastName, string username)
        {
            var fullName = "";
            bool hasFirstName = !string.IsNullOrEmpty(firstName);
            bool hasLastName = !string.IsNullOrEmpty(lastName);

            if (hasFirstName)
            {
                fullName += firstName + " ";
            }

            if (hasLastName)
            {
                fullName += lastName;
            }

            if (fullName == string.Empty)
            {
                fullName = username;
            }
            _actionCenterProvider.DisplayName = fullName;
        }

        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            // Consumables are only delivered while logged in, because _controllerLogic and
            // _actionLifeCycleLogic are created when LoggedInState is prepared and released when
            // it is discarded.
            if (!(_internalState is LoggedInState))
            {
                return;
            }

            var consumables = new List<IConsumable>();

            if (authorizationData.MessageOfTheDay != null && authorizationData.MessageOfTheDay != "")
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            // The password warning is cleared after it is queued, so a later token update does not
            // show it a second time.
            if (_controllerLogic.PasswordWarning != null)
            {
                consumables.Add(new PasswordWarningConsumable(_controllerLogic.PasswordWarning.Message, _controllerLogic.PasswordWarning.Expires));
                _controllerLogic.ClearPasswordWarning();
            }

            _actionLifeCycleLogic.Consume(consumables);
        }

        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);

            // The device counts as ringfenced as soon as there is at least one rule.
            _actionCenterProvider.DeviceRingfence = authorizationData.RingfenceRules.Count > 0;
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;

            _actionCenterProvider.Entitlements = authorizationData.UiInfos;
            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            // The UI properties above are updated even when there is no update URL. Only the
            // auto-update trigger is skipped.
            if (String.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }
            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(
                authorizationData.ClientUpdateUrl);
        }

        #region PROCESSING

        /// <summary>
        /// Disposes the sub-logics that exist, stops the loop through Shutdown, and detaches every
        /// handler attached in the constructor. Because Shutdown only clears _keepRunning, Start
        /// finishes its current tick and sleep before it returns.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _loginErrorMessage = null;

            _tunDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();

            Shutdown();

            _tokenProvider.OnClaimsTokenUpdated -= TokenProviderOnClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= TokenProviderOnEntitlementTokenUpdated;
            _actionCenterProvider.OnShutdown -= HandleOnShutdown;
            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            _actionCenterProvider.OnWipeData -= HandleOnWipeData;
            _actionCenterProvider.OnSettingsUpdated -= HandleOnSettingsUpdate;
            _actionCenterProvider.OnEncodedMimeUrlInvoked -= HandleOnEncodedMimeUrlInvoked;
            _actionCenterProvider.OnLocaleInvoked -= HandleOnLocaleInvoked;
            _actionCenterProvider.OnReinitializeConnections -= HandleOnReinitializeConnections;
            _actionCenterProvider.OnConfirmVersionUpdateInvoked -= HandleOnConfirmVersionUpdateInvoked;
            _actionCenterProvider.OnCleanUpState -= ActionCenterProviderOnCleanUpState;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Clears client-side session data: it pushes an empty service list, lets the token
        /// provider clean up, and resets entitlements and ringfence rules to empty lists.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");

            // Disables auto-login for every later sign-in in this instance.
            _shouldAutoLogin = false;

            _currentServices.Clear();
            _actionCenterProvider.Services = _currentServices;

            _tokenProvider.CleanUp();

            _actionCenterProvider.Entitlements = new List<LiveEntitlementsInfo>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Ends the Start loop after its current iteration and disposes any active login logic.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until Shutdown, HandleOnShutdown or Dispose clears
        /// _keepRunning.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info($"ApplicationVersion: {ApplicationVersion.Current()?.Version}");
            Log.Info($"OSVersion: {Environment.OSVersion}");
            Log.Info($"RuntimeVersion: {Environment.Version}");

            while (_keepRunning)
            {
                var now = Time.GetTimeInSecondsSinceStart();
                Process(now);
                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// The queued state is applied before the current state processes, so a requested logout
        /// takes effect in the same tick.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();
            _internalState.Process(currentTime);
            if (_updateConnectionStatus)
            {
                _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
                _updateConnectionStatus = false;
            }
        }

        /// <summary>
        /// Called from DoTransition while _internalState still holds the old state. It creates the
        /// sub-logics the new state relies on.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.GetType()}'");

            if (internalState is IdleState)
            {
                //Nothing to prepare
            }

            if (internalState is LoggingInState)
            {
                // Each sign-in attempt gets fresh login data. A held URL is passed on exactly once
                // and then cleared.
                _loginData = new LoginData(_systemInformationProvider.DeviceInfo);
                string mime = null;
                if (!string.IsNullOrEmpty(_mimeUrl))
                {
                    mime = _mimeUrl;
                    _mimeUrl = null;
                }

                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, mime);
            }

            if (internalState is LoggedInState)
            {
                // The site status provider is created first because the tunnel and sites logic
                // take it. Action life cycle logic is created before sites logic for the same
                // reason, and it immediately consumes the consumables gathered during login. Site
                // config is refreshed last, after every dependent object exists.
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _tunDriverLogic = _tunDriverLogicFactory.Create(_siteStatusProvider);
                _tunDriverLogic.OnTunDriverSettingsChanged += HandleOnTunDriverSettingsChanged;
                _actionLifeCycleLogic = _remedyLogicFactory.Create(_loginData);
                _actionLifeCycleLogic.Consume(_loginData.Consumables);

                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _actionLifeCycleLogic);
                _controllerLogic = _controllerLogicFactory.Create(_loginData);
                _controllerLogic.OnLogout += HandleOnLogout;
                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;
                _siteStatusProvider.UpdateSiteConfig();
            }

        }

        private void HandleOnTunDriverSettingsChanged(LiveTunServiceContract settings)
        {
            _actionCenterProvider.TunServiceSettings = settings;
        }

        /// <summary>
        /// Discarding LoggedInState drops the controller, action life cycle and idle logic, but
        /// keeps the tunnel, site status provider, sites logic and login data. Those are released
        /// only when DisconnectingState is discarded.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.GetType()}'");

            if (internalState is IdleState)
            {
                //Nothing to discard
            }

            if (internalState is LoggingInState)
            {
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                // Unhooked here so the tunnel logic, which stays alive until disconnect finishes,
                // stops pushing settings to the UI.
                _tunDriverLogic.OnTunDriverSettingsChanged -= HandleOnTunDriverSettingsChanged;
                _actionLifeCycleLogic = null;
                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;
                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _tunDriverLogic.Dispose();
                _tunDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.Dispose();
                _sitesLogic = null;
                _loginData = null;
            }
        }

        /// <summary>
        /// Nothing runs while the platform reports the client should not be running. Otherwise, in
        /// order: idle timer, action life cycle, controller, tunnel, site sync against the
        /// provider's sites, and finally the service list pushed to the UI.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _actionLifeCycleLogic.Process(currentTime);
            _controllerLogic.Process(currentTime);
            ProcessTunDriver(currentTime);
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            UpdateAvailableServices();
        }

        /// <summary>
        /// The pending error message is passed to the login logic once and then cleared. On success
        /// the state switches without a UI update. One round of tunnel and sub-logic processing
        /// runs with notifications off, so the UI first sees a single status that already reflects
        /// that work.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            var loginSuccess = _loginLogic.Process(_loginErrorMessage);
            _loginErrorMessage = null;
            // Stays in the login state while login has not succeeded, and also after shutdown was
            // requested.
            if (!loginSuccess || !_keepRunning)
            {
                return;
            }

            // The new state receives the connecting-status timeout from settings.
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout), false);

            var notifyState = _actionCenterProvider.ShouldNotifyConsumer;
            _actionCenterProvider.ShouldNotifyConsumer = false;
            try
            {
                ProcessTunDriver(currentTime);
                ProcessSubLogic(currentTime);
            }
            finally
            {
                // Restored in finally so that an exception in a sub-logic cannot leave
                // notifications stuck off.
                _actionCenterProvider.ShouldNotifyConsumer = notifyState;
            }

            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Tears down the session with notifications off, then returns to LoggingInState and sends
        /// the full state to the UI once.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            _actionCenterProvider.ShouldNotifyConsumer = false;

            // ClearLoginSettings reads _loginData. If DisconnectingState is current, the
            // transition below discards it and sets _loginData to null, so credentials must be
            // cleared first.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();

                var idp = SelectedProviderExtensions.GetSelectedProvider(_settingsManager);
                // Only identity providers that implement IRememberMe have remember-me turned off,
                // and the changed provider is saved back to settings.
                if (idp is IRememberMe identityProviderRememberMe)
                {
                    identityProviderRememberMe.SetRememberMe(false);
                    SelectedProviderExtensions.SetSelectedProvider(_settingsManager, idp);
                }
            }

            Logout();

            UpdateInternalState(new LoggingInState(this));

            _actionCenterProvider.CleanUp();

            _actionCenterProvider.ShouldNotifyConsumer = true;

            //Update UI with new internalstate
            _actionCenterProvider.SendCurrentState();
            Log.Debug($"[ProcessLogic: disconnect complete, internalstate '{_internalState}']");
        }

        /// <summary>
        /// An incompatible driver API is only logged. A driver malfunction queues a logout that
        /// keeps credentials, and its message is shown through the login logic on the next login
        /// tick.
        /// </summary>
        public void ProcessTunDriver(Time currentTime)
        {
            try
            {
                _tunDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (TunDriverMalfunctionException e)
            {
                Log.Error("Error in TUN driver. Error: " + e.Message);
                HandleOnLogout(false, new ErrorMessage(e.Message));
            }
        }

        #endregion

        #region EVENT HANDLERS

        private void UpdateToQueuedState()
        {
            // Taken and cleared in one step, so a state queued during the transition is kept.
            var queuedState = Interlocked.Exchange(ref _queuedState, null);
            if (queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{queuedState}']");

            // Action center cleanup runs before the transition, while the old state and its
            // sub-logics are still in place.
            if (queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            UpdateInternalState(queuedState);
        }

        /// <summary>
        /// If the UI connects while the client is still idle, sign-in is queued for the next tick
        /// and the UI update waits for that transition. Otherwise notifications are re-enabled and
        /// the current state is sent immediately.
        /// </summary>
        private void HandleOnReady()
        {
            Log.Info("UI connected.");
            _versionUpdateLogic.CheckPostUpgrade();

            _userApprovalLogic.ShowUserApprovalIfNeeded();

            // Prior to initilizing logic 
            if (_internalState is IdleState)
            {
                _queuedState = new LoggingInState(this);
                return;
            }

            _actionCenterProvider.ShouldNotifyConsumer = true;
            // Update UI with internalstate
            _actionCenterProvider.SendCurrentState();
        }

        /// <summary>
        /// Drops any queued but not yet applied transition, such as a pending logout, and
        /// re-enables notifications.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _queuedState = null;
        }

        /// <summary>
        /// Shared by UI logout, controller logout, tunnel malfunction and idle sign-out. It only
        /// queues DisconnectingState for the next tick, but suppresses notifications at once.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            _actionCenterProvider.ShouldNotifyConsumer = false;
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _loginErrorMessage = errorMessage;
        }

        /// <summary>
        /// Same effect as Shutdown, called from the action center.
        /// </summary>
        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Wipes both secure storage and settings. The in-memory state of this instance is left
        /// unchanged.
        /// </summary>
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
        }

        /// <summary>
        /// _loginLogic exists only between preparing and discarding LoggingInState. Outside that
        /// window the URL is kept for the next sign-in, and inside it login restarts from the URL.
        /// </summary>
        private void HandleOnEncodedMimeUrlInvoked(string url)
        {
            if (_loginLogic == null)
            {
                _mimeUrl = url;
            }
            else
            {
                _loginLogic.RestartFromControllerUrl(url);
            }
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Outside LoggedInState the tunnel logic may be null and no timeout is reset. The current
        /// status is still pushed to the UI.
        /// </summary>
        private void HandleOnReinitializeConnections()
        {
            Log.Info("Site connections will be reinitialized.");
            _tunDriverLogic?.ReinitializeConnections();
            (_internalState as LoggedInState)?.ResetTimeout(_settingsManager.TimeoutSettings.ConnectingStatusTimeout);
            NotifyNewState(_internalState);
        }

        private void HandleOnConfirmVersionUpdateInvoked()
        {
            _versionUpdateLogic.ConfirmVersionUpdate();
        }

        /// <summary>
        /// May be called from any thread. The status is sent at the end of the next Process tick.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        #endregion Event handlers

        #region PRIVATE FUNCTIONS

        /// <summary>
        /// If the current state rejects the move, nothing changes: no sub-logic is created or
        /// released and the UI is not updated. Otherwise DoTransition has already discarded and
        /// prepared by the time _internalState is reassigned.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            // At this point _internalState still holds the previous state, which is why it is
            // logged as prev.
            Log.Debug($"[UpdateInternalState: newLogicState '{newState}', prev '{_internalState}']");

            _internalState = newState;
            if (!updateUi)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// Forces one ConnectionStatus notification, then restores the caller's notification flag.
        /// An exception from the action center is swallowed so the polling loop keeps running.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            var prevVal = _actionCenterProvider.ShouldNotifyConsumer;
            try
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
                // ignored
            }
            _actionCenterProvider.ShouldNotifyConsumer = prevVal;
        }

        private void ClearLoginSettings()
        {
            // All-empty input makes UpdateDisplayName fall back to the empty username, so the
            // displayed name becomes empty.
            UpdateDisplayName(string.Empty, string.Empty, string.Empty);

            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// Counts services reporting Connected. For example, 3 of 3 gives All, 1 of 3 gives
        /// Partially, and 0 gives None. An empty service list also gives None.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var sites = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);
            var connectedServices = sites.Count(service => service.Connected);
            if (connectedServices == 0)
            {
                return ConnectedSitesStatus.None;
            }

            return connectedServices == sites.Count ? ConnectedSitesStatus.All : ConnectedSitesStatus.Partially;
        }

        /// <summary>
        /// The UI is only given a new list when it differs from the last one, but the latest list
        /// is always stored for the next comparison.
        /// </summary>
        private void UpdateAvailableServices()
        {
            var sites = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);
            if (!VpnService.AreServicesEqual(sites, _currentServices))
            {
                _actionCenterProvider.Services = sites;
            }
            _currentServices = sites;
        }

        /// <summary>
        /// Idle sign-out keeps stored credentials and passes a localized warning to the next login
        /// screen.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }

        #endregion
    }

    /// <summary>
    /// Base for the states. Each state holds the status it reports to the UI and a back reference
    /// to the BusinessLogic whose sub-logics it drives.
    /// </summary>
    internal abstract class InternalState : IInternalState
    {
        /// <summary>
        /// Read by BusinessLogic.Process and NotifyNewState. Subclasses may change it while
        /// processing.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get; protected set; }
        protected readonly BusinessLogic BusinessLogic;

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        /// <summary>
        /// Each subclass decides which states it may move to. A false result makes DoTransition and
        /// UpdateInternalState do nothing.
        /// </summary>
        protected abstract bool IsValidTransition(IInternalState newState);

        public abstract void Process(Time currentTime);

        /// <summary>
        /// Releases this state's sub-logics before the new state's are created. BusinessLogic
        /// assigns _internalState only after this returns true.
        /// </summary>
        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                return false;
            }

            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);
            return true;
        }
    }
}
