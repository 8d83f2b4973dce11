/*
 * Runs the user-name-and-password sign-in step of the login wizard. The form is prefilled from
 * secure storage, and auto-login needs both the provider's RememberMe flag and stored credentials.
 * On submit the credentials are put on the provider that LoginData shares, and Login is called. A
 * second-factor demand leads to the OnBoardingOtp state, and an error shows the form again. On
 * success the stored credentials are saved or removed to match the checkbox, and the provider's
 * RememberMe flag is updated.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Wizard step that signs in with user name and password, remembered when the user asks for
    /// it and storage is there.
    /// </summary>
    public class CredentialsLoginHandler : LoginHandler<CredentialsLoginAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly LoginData _loginData;
        private readonly CredentialProvider _provider;

        public CredentialsLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _loginData = loginData;
            // The cast throws InvalidCastException for any other provider type. _provider and
            // _loginData.IdentityProvider are the same object.
            _provider = (CredentialProvider)loginData.IdentityProvider;
        }

        public override LoginState StateToFixPrerequisites => LoginState.IdentityProvider;

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Both conditions are needed: a RememberMe flag with nothing stored cannot supply a
            // password.
            return allowAutoLogin && _provider.RememberMe && _secureStorage.FetchCredentials() != null;
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            var credentials = _secureStorage.FetchCredentials();
            action.IdentityProviderName = _provider.DisplayName;
            action.ControllerUrl = _loginData.ControllerUrl?.Url;
            // The user name is prefilled whenever credentials are stored, but the password only
            // when RememberMe is set. When nothing is stored, both are null.
            action.Username = credentials?.Username;
            action.Password = _provider.RememberMe ? credentials?.Password : null;
            action.RememberMe = _provider.RememberMe;
            action.CredentialStorageAvailable = _secureStorage.Available();
        }

        protected override string AutoLoginText(CredentialsLoginAction action)
        {
            return DisplayMessages.AutoLoginIdpStatusMessage;
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
            // Only the field-level message is cleared here; HandleInput fills both this one and
            // ErrorMessage.
            action.CredentialsErrorMessage = null;
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            // This must come before Login, which reads the provider through _loginData. Username
            // and password go in unchecked, nulls included.
            _provider.Credentials = new Credentials(action.Username, action.Password);
            try
            {
                _controllerLoginApi.Login(_loginData, new AuthenticationDisplayMessages(DisplayMessages.CredentialsAuthenticationFailed));
            }
            catch (OnBoardingOtpException e)
            {
                // Returns before the storage step, so on this path the credentials are neither
                // stored nor removed here.
                _loginData.OnBoardingOtpMessage = e.OtpMessage;
                Finish(LoginState.OnBoardingOtp);
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"Signing in as '{action.Username}' has failed: {e.Message}");
                // The local part goes to the credentials field and the global part to the general
                // slot; either may be null.
                action.CredentialsErrorMessage = e.UiError.LocalError;
                action.ErrorMessage = e.UiError.GlobalError;
                RequestNewInput(action);
                return;
            }

            // Credentials are written only after a successful login, so a rejected password is
            // never stored.
            if (action.RememberMe && action.CredentialStorageAvailable)
            {
                _secureStorage.StoreCredentials(_provider.Credentials);
            }
            else
            {
                // Unticking RememberMe, or having no storage, deletes credentials saved by an
                // earlier login.
                _secureStorage.RemoveCredentials();
            }

            // The flag follows the checkbox even when storage was unavailable and nothing was
            // saved.
            _provider.SetRememberMe(action.RememberMe);
            _settingsManager.SetSelectedProvider(_provider);
            Finish(LoginState.LoggedIn);
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            Finish(LoginState.IdentityProvider);
        }
    }
}
