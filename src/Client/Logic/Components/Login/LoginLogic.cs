/*
 * Runs the sign-in wizard loop in Process. Each pass takes the current LoginState, builds a new
 * handler for it, and either lets it complete automatically or starts it and waits for the user's
 * result. Auto mode lasts only while the wizard moves forward on stored data; starting a step,
 * going back or any error turns it off until a restart. RestartFromControllerUrl and Dispose may
 * come from other threads. Under _lock they set flags and finish the current handler; the loop
 * then clears the data and restarts, or returns false. Errors are shown on the step named by the
 * failing handler's StateToFixPrerequisites.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Walks the sign-in wizard: one fresh handler per step, automatic steps while moving forward
    /// on stored data, the user's answers otherwise. Process blocks on the logic thread until the
    /// user is signed in or the logic is disposed.
    /// </summary>
    public class LoginLogic
    {
        private readonly object _lock = new object();
        private readonly LoginData _loginData;
        private readonly bool _allowAutoLogin;
        private readonly IActionCenterProvider _actionCenter;
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;
        /// <summary>
        /// An address for the controller URL step; it is read at the top of the next pass and then
        /// cleared whatever the state.
        /// </summary>
        private string _provideControllerUrl;
        /// <summary>
        /// The running step, so Restart and Dispose can finish it from another thread; null between
        /// steps.
        /// </summary>
        private ILoginHandler _currentHandler;
        private bool _disposed;
        /// <summary>
        /// Set by RestartFromControllerUrl and consumed at the top of the next pass.
        /// </summary>
        private bool _restartPending;

        public LoginLogic(LoginData loginData, bool allowAutoLogin, string provideControllerUrl,
            IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager,
            ISecureStorage secureStorage, ICertificateProvider certificateProvider,
            ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
        {
            _loginData = loginData;
            _allowAutoLogin = allowAutoLogin;
            _provideControllerUrl = provideControllerUrl;
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// True once the user is signed in (tokens in place), false when disposed. Never throws.
        /// </summary>
        public bool Process(ErrorMessage errorMessage)
        {
            var state = LoginState.ControllerUrl;
            // An error given by the caller is carried through automatic steps until the first
            // started step shows it.
            var pendingError = errorMessage;
            var autoMode = true;

            while (true)
            {
                string providedUrl;
                lock (_lock)
                {
                    if (_disposed)
                    {
                        return false;
                    }

                    // A restart forgets everything but the device and returns to the first step in
                    // auto mode.
                    if (_restartPending)
                    {
                        _restartPending = false;
                        _loginData.Clear();
                        state = LoginState.ControllerUrl;
                        autoMode = true;
                    }

                    // Only the ControllerUrl step gets the address. An address set while another
                    // step runs is cleared unused, but a restart has already moved the state back
                    // to ControllerUrl.
                    providedUrl = state == LoginState.ControllerUrl ? _provideControllerUrl : null;
                    _provideControllerUrl = null;
                }

                if (state == LoginState.LoggedIn)
                {
                    return FinishLogin();
                }

                var handler = CreateHandler(state, providedUrl);
                lock (_lock)
                {
                    // The handler is published before the flags are checked. A restart or dispose
                    // that came while it was being built had no handler to finish, so this pass is
                    // skipped and the top of the loop deals with it.
                    _currentHandler = handler;
                    if (_disposed || _restartPending)
                    {
                        continue;
                    }
                }

                try
                {
                    handler.CheckPrerequisites();

                    LoginHandlerResult result;
                    // AutoLogin is tried only in auto mode and is told whether this is the sign-in
                    // step. If it declines, the step is started with the pending error and the
                    // loop blocks in Wait.
                    if (!autoMode || !handler.AutoLogin(out result, _allowAutoLogin, state == LoginState.SelectedProvider))
                    {
                        var task = handler.Start(pendingError);
                        pendingError = null;
                        autoMode = false;
                        result = Wait(task);
                    }

                    // NeedsProcessing means user input waits; the handler's Process runs on this
                    // thread until it reports a real step.
                    while (result?.LoginState == LoginState.NeedsProcessing)
                    {
                        result = Wait(handler.Process());
                    }

                    // A null result means Wait saw an abort. A result can also arrive together
                    // with an abort. Either way the step is finished and the next pass restarts or
                    // returns.
                    if (result == null || Aborted())
                    {
                        handler.Finish(LoginState.ControllerUrl);
                        continue;
                    }

                    // Moving to an earlier step ends auto mode. Example: the sign-in step
                    // (SelectedProvider) cancelling back to IdentityProvider turns it off.
                    if (result.LoginState < state)
                    {
                        autoMode = false;
                    }

                    // A result without an error keeps any error still pending.
                    pendingError = result.ErrorMessage ?? pendingError;
                    state = result.LoginState;
                }
                catch (ErrorMessageException e)
                {
                    Log.Info($"Step '{state}' cannot start: {e.Message}");
                    pendingError = e.UiError.IfGlobalOtherwiseLocalError();
                    // A handler error, including a failed prerequisite, sends the wizard to the
                    // step that can fix it, with the error shown there.
                    state = handler.StateToFixPrerequisites;
                    autoMode = false;
                }
                catch (Exception e)
                {
                    Log.Error($"Step '{state}' has failed: {e}");
                    handler.Finish(handler.StateToFixPrerequisites);
                    // Only an IOException's own text reaches the user; other failures show the
                    // generic internal error.
                    pendingError = new ErrorMessage(e is IOException ? e.Message : DisplayMessages.InternalError);
                    state = handler.StateToFixPrerequisites;
                    autoMode = false;
                }
                finally
                {
                    lock (_lock)
                    {
                        _currentHandler = null;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the wizard over from the given address, releasing a step that waits for input.
        /// </summary>
        public void RestartFromControllerUrl(string url)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _provideControllerUrl = url;
                _restartPending = true;
                // Finishing ends a step that waits for input; Wait would also notice the flag
                // within 250 ms.
                _currentHandler?.Finish(LoginState.ControllerUrl);
            }
        }

        /// <summary>
        /// Ends the wizard: a waiting Process returns false.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _currentHandler?.Finish(LoginState.ControllerUrl);
            }
        }

        private bool Aborted()
        {
            lock (_lock)
            {
                return _disposed || _restartPending;
            }
        }

        /// <summary>
        /// The step's result, or null when the wizard was disposed or restarted meanwhile.
        /// </summary>
        private LoginHandlerResult Wait(Task<LoginHandlerResult> task)
        {
            // Polls every 250 ms so a restart or dispose ends the wait even if the task never
            // completes.
            while (!task.Wait(250))
            {
                if (Aborted())
                {
                    return null;
                }
            }

            return task.Result;
        }

        private bool FinishLogin()
        {
            // The client certificate is stored only when a VPN certificate exists.
            if (_certificateProvider.VpnCertificate != null)
            {
                _controllerLoginApi.StoreClientCertificate();
            }

            Log.Info("Signed in.");
            return true;
        }

        private ILoginHandler CreateHandler(LoginState state, string providedUrl)
        {
            switch (state)
            {
                case LoginState.ControllerUrl:
                    return new ControllerUrlLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, _secureStorage, _loginData, providedUrl);
                case LoginState.TrustCertificate:
                    return new TrustCertificateLoginHandler(_actionCenter, _secureStorage, _loginData);
                case LoginState.IdentityProvider:
                    return new IdentityProviderLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, _loginData);
                case LoginState.OnBoardingOtp:
                    return new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _fido2Communication);
            }

            // The sign-in step is chosen by provider type; any provider that is neither SAML nor
            // certificate uses credentials.
            switch (_loginData.IdentityProvider)
            {
                case SamlProvider _:
                    return new SamlLoginHandler(_actionCenter, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _loginData);
                case CertificateIdentityProvider _:
                    return new CertificateLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, _secureStorage, _loginData);
                default:
                    return new CredentialsLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, _secureStorage, _loginData);
            }
        }
    }
}
