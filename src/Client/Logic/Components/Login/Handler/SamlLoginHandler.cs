/*
 * Drives the browser sign-in step. Each input first tries to sign in with the controller. A 303
 * answer (HttpSeeOtherException) sends the user to the browser, and the provider handler listens
 * for a posted token. OnTokenPosted runs on another thread; it only sets flags under _lock and
 * calls RequireProcessing, so HandleInput runs again on the logic thread. HandleInput reads and
 * clears those flags once per input, which lets it tell a first attempt from the return of a
 * browser round.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Wizard step for browser sign-in. Without a token the controller answers 303 with the
    /// identity provider's page; the provider handler then listens on the local endpoint and
    /// opens the browser there. The posted token wakes the step, which signs in with it.
    /// </summary>
    public class SamlLoginHandler : LoginHandler<SamlLoginAction>
    {
        /// <summary>
        /// Guards _waitingForToken and _tokenPosted, which the logic thread and the token callback
        /// both touch.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly LoginData _loginData;
        private readonly SamlProvider _provider;
        /// <summary>
        /// Created on the first browser round and reused for later rounds; CleanUp releases it if
        /// one exists.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// True only between OpenBrowser and the next input or CleanUp; OnTokenPosted does nothing
        /// outside that window.
        /// </summary>
        private bool _waitingForToken;
        /// <summary>
        /// Set by OnTokenPosted and consumed by the next HandleInput, so it marks an input that
        /// came back from the browser.
        /// </summary>
        private bool _tokenPosted;

        public SamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, LoginData loginData) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _loginData = loginData;
            // The cast relies on LoginLogic.CreateHandler choosing this handler only when the
            // provider is a SamlProvider.
            _provider = (SamlProvider)loginData.IdentityProvider;
        }

        public override LoginState StateToFixPrerequisites => LoginState.IdentityProvider;

        /// <summary>
        /// The browser opens only when the user asks for it.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void DefaultActionData(SamlLoginAction action)
        {
            action.IdentityProviderName = _provider.DisplayName;
            action.ControllerUrl = _loginData.ControllerUrl?.Url;
        }

        protected override string AutoLoginText(SamlLoginAction action)
        {
            return null;
        }

        protected override void RemoveErrorMessages(SamlLoginAction action)
        {
            action.Message = null;
        }

        protected override void HandleInput(SamlLoginAction action)
        {
            bool tokenPosted;
            // Clearing _waitingForToken here means a callback arriving after this input starts is
            // ignored instead of queuing a stale token.
            lock (_lock)
            {
                tokenPosted = _tokenPosted;
                _tokenPosted = false;
                _waitingForToken = false;
            }

            // Nothing came back from the browser round (no listener, a bad address or a form
            // without the token): ask the user again rather than open another browser.
            if (tokenPosted && _provider.Token == null)
            {
                Fail(action, new ErrorMessage(DisplayMessages.SamlAuthenticationFailed));
                return;
            }

            try
            {
                // Login sends _loginData, including the provider's Token once the browser has
                // posted one.
                _controllerLoginApi.Login(_loginData, new AuthenticationDisplayMessages(DisplayMessages.SamlAuthenticationFailed));
            }
            catch (HttpSeeOtherException)
            {
                // Example: the first click has no token, gets a 303 and opens the browser. The
                // return trip carries a token; a second 303 then fails the step instead of looping
                // back into the browser.
                if (tokenPosted)
                {
                    Log.Info("The controller did not accept the token from the browser.");
                    Fail(action, new ErrorMessage(DisplayMessages.SamlAuthenticationFailed));
                }
                else
                {
                    OpenBrowser(action);
                }
                return;
            }
            catch (OnBoardingOtpException e)
            {
                // The controller's prompt goes through LoginData to the on-boarding step.
                _loginData.OnBoardingOtpMessage = e.OtpMessage;
                Finish(LoginState.OnBoardingOtp);
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"Signing in through '{_provider.Name}' has failed: {e.Message}");
                Fail(action, e.UiError.IfGlobalOtherwiseLocalError());
                return;
            }

            // The provider is remembered only after a successful sign-in.
            _settingsManager.SetSelectedProvider(_provider);
            Finish(LoginState.LoggedIn);
        }

        private void Fail(SamlLoginAction action, ErrorMessage error)
        {
            // Dropping the token makes the next attempt start without one, so it gets a fresh 303
            // and browser round.
            _provider.Token = null;
            action.ErrorMessage = error;
            RequestNewInput(action);
        }

        /// <summary>
        /// The provider's RedirectUrl came with the 303. A failure to listen or a bad address
        /// calls back at once without a token.
        /// </summary>
        private void OpenBrowser(SamlLoginAction action)
        {
            _providerHandler ??= _providerHandlerFactory.CreateProviderHandler(ActionCenter, _provider);
            _providerHandler.CleanTokenRenewal();
            // The flag is set before RenewToken, so a callback that comes at once (listen failure
            // or bad address) is still taken.
            lock (_lock)
            {
                _waitingForToken = true;
            }

            action.Message = DisplayMessages.SamlContinueInBrowser;
            // The "continue in browser" message is posted before the browser round starts.
            RequestNewInput(action, true);
            _providerHandler.RenewToken(0, OnTokenPosted, false);
        }

        private void OnTokenPosted()
        {
            lock (_lock)
            {
                // Ignores a second callback in the same round and any callback after HandleInput
                // or CleanUp cleared the flag.
                if (!_waitingForToken)
                {
                    return;
                }

                _waitingForToken = false;
                _tokenPosted = true;
            }

            // Called outside the lock; it makes the wizard run this handler's input processing
            // again on the logic thread.
            RequireProcessing();
        }

        protected override void CleanUp()
        {
            lock (_lock)
            {
                _waitingForToken = false;
            }

            _providerHandler?.CleanUp();
        }

        protected override void HandleCancel(SamlLoginAction action)
        {
            // Cancel returns to the provider choice.
            Finish(LoginState.IdentityProvider);
        }
    }
}
