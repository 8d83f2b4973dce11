/*
 * Runs the certificate sign-in step of the login wizard. The step cannot start unless secure
 * storage holds at least one authentication certificate. The form lists the stored certificates
 * and preselects the remembered one, and the same lookup decides whether auto-login is possible.
 * On submit the chosen certificate is placed on the provider that LoginData shares, Login is
 * called, and the outcome picks the next state: LoggedIn, OnBoardingOtp, or the same form again
 * with an error. The certificate is remembered only after a successful login.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Wizard step that signs in with a client certificate from secure storage.
    /// </summary>
    public class CertificateLoginHandler : LoginHandler<CertificateLoginAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly LoginData _loginData;
        private readonly CertificateIdentityProvider _provider;

        public CertificateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _loginData = loginData;
            // The cast throws InvalidCastException when LoginData carries another provider type.
            // Because _provider is the same object as loginData.IdentityProvider, fields set on it
            // later are what Login sees.
            _provider = (CertificateIdentityProvider)loginData.IdentityProvider;
        }

        /// <summary>
        /// A failed prerequisite sends the wizard back to the choice of identity provider.
        /// </summary>
        public override LoginState StateToFixPrerequisites => LoginState.IdentityProvider;

        public override void CheckPrerequisites()
        {
            // With no stored certificate there is nothing to choose, so the step fails before any
            // form is shown.
            if (_secureStorage.FetchAuthenticationCertificates().Count == 0)
            {
                throw new ErrorMessageException(DisplayMessages.NoAuthenticationCertificate);
            }
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Storage is queried afresh, so a remembered certificate that has since been deleted
            // turns auto-login off.
            return allowAutoLogin && FindRemembered(_secureStorage.FetchAuthenticationCertificates()) != null;
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.IdentityProviderName = _provider.DisplayName;
            action.ControllerUrl = _loginData.ControllerUrl?.Url;
            action.Certificates = _secureStorage.FetchAuthenticationCertificates();
            // The search runs over the same list assigned above, so the preselected entry is one
            // of the listed objects, or null.
            action.SelectedCertificate = FindRemembered(action.Certificates);
        }

        private Tokens.SecureCertificate FindRemembered(System.Collections.Generic.List<Tokens.SecureCertificate> certificates)
        {
            // The provider's own remembered name takes precedence over the global preference. For
            // example, with a provider name of null, a preference of "A" and stored certificates
            // [B, A], A is returned.
            var name = _provider.CertificateName ?? _settingsManager.PreferredAuthenticationCertificateName;
            // Find returns the first match, so with duplicate names the earliest stored
            // certificate wins. The result is null when no name is known or nothing matches.
            return name == null ? null : certificates.Find(c => c.Name == name);
        }

        protected override string AutoLoginText(CertificateLoginAction action)
        {
            return DisplayMessages.AutoLoginIdpStatusMessage;
        }

        /// <summary>
        /// Clears nothing: this step reports its errors through action.ErrorMessage in HandleInput.
        /// </summary>
        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            if (action.SelectedCertificate == null)
            {
                // Without a selection the controller is not contacted at all.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.NoCertificateSelected);
                RequestNewInput(action);
                return;
            }

            // This must be set before Login, because Login receives _loginData, whose provider is
            // this same object.
            _provider.Certificate = action.SelectedCertificate;
            try
            {
                _controllerLoginApi.Login(_loginData, new AuthenticationDisplayMessages(DisplayMessages.CertificateAuthenticationFailed));
            }
            catch (OnBoardingOtpException e)
            {
                // The OTP step shows this message when the seed it receives carries none.
                _loginData.OnBoardingOtpMessage = e.OtpMessage;
                Finish(LoginState.OnBoardingOtp);
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"Signing in with certificate '{action.SelectedCertificate.Name}' has failed: {e.Message}");
                // The action has a single error slot, filled from IfGlobalOtherwiseLocalError.
                action.ErrorMessage = e.UiError.IfGlobalOtherwiseLocalError();
                RequestNewInput(action);
                return;
            }

            // Set only after success, so a certificate that failed never becomes the remembered
            // one used by FindRemembered.
            _provider.CertificateName = action.SelectedCertificate.Name;
            _settingsManager.SetSelectedProvider(_provider);
            Finish(LoginState.LoggedIn);
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            Finish(LoginState.IdentityProvider);
        }
    }
}
