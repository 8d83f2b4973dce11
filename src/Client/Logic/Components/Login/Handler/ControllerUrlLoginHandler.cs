/*
 * Runs the login step where the user enters or confirms the controller URL, optionally with an
 * embedded SPA config and CA fingerprint. DefaultActionData fills the form from a URL passed in at
 * construction or from the URL and SPA config held in settings and secure storage. HandleInput
 * normalizes the entry, registers the controller through the login API, persists the URL and SPA
 * config, and checks the returned certificate against the fingerprint. It then finishes toward
 * certificate trust or identity provider selection. The _gotFullUrl and _storedControllerUrl
 * fields link the two passes: they decide the display suffix and whether a matching certificate is
 * trusted without a prompt.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler.Helpers;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Openssl.Exceptions;
using System;
// ReSharper disable once RedundantUsingDirective

namespace Shared.Client.Logic.Components.Login.Handler
{
	public class ControllerUrlLoginHandler : LoginHandler<ControllerUrlAction>
	{
		private readonly IControllerLoginApi _controllerLoginApi;
		private readonly ISettingsManager _settingsManager;
	    private readonly ISecureStorage _secureStorage;
		private readonly LoginData _loginData;
	    private readonly string _provideControllerUrl;
	    /// <summary>
	    /// Set only when no URL is provided at construction; while it stays null, a matching
	    /// certificate is treated as a clean setup in HandleInput.
	    /// </summary>
	    private Uri _storedControllerUrl;
	    private SpaConfig _spa;
        private bool _gotFullUrl;

        public ControllerUrlLoginHandler(IActionCenterProvider actionCenter, 
            IControllerLoginApi controllerLoginApi, 
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData, 
            string provideControllerUrl) : base(actionCenter)
		{
			_controllerLoginApi = controllerLoginApi;
			_settingsManager = settingsManager;
		    _secureStorage = secureStorage;
			_loginData = loginData;
		    _provideControllerUrl = provideControllerUrl;
		}

        protected override void DefaultActionData(ControllerUrlAction action)
		{
		    if (!string.IsNullOrEmpty(_provideControllerUrl))
		    {
                action.ControllerUrlDisplayString = _provideControllerUrl;
		        // A provided URL replaces any stored one, and any config embedded in it is
		        // discarded here; it is parsed again on submit.
		        action.ControllerUrl = UrlFormatter.NormalizedControllerUrl(action.ControllerUrlDisplayString, out var _);
		    }
		    else
		    {
		        _storedControllerUrl = _settingsManager.ControllerUrl;

		        // A stored URL that still carries a URL config counts as a full URL, which later
		        // suppresses the shortened-key suffix and the trust prompt.
		        if (HasConfig(_storedControllerUrl))
		        {
		            _gotFullUrl = true;
		        }

		        action.ControllerUrl = _storedControllerUrl;
		        action.ControllerUrlDisplayString = UrlFormatter.UserifyControllerUrl(action.ControllerUrl);
		    }

            if (action.ControllerUrl != null)
		    {
		        action.HasSavedUrl = true;
		    }

			if (string.IsNullOrEmpty(_provideControllerUrl) && action.ControllerUrl != null)
		    {
                var spaConfig = _secureStorage.GetSpaConfig();
		        if (string.IsNullOrEmpty(spaConfig))
		        {
		            return;
		        }

		        Log.Info("Received a SPA config from storage. Parsing..");
				// Parsing tries the current SPA format first and falls back to the old URL-config
				// format; a successful fallback is written back in the new format, so later runs
				// take the first branch.
				_spa = SpaUtil.ParseSpa(spaConfig);
                if (_spa == null)
                {
                    Log.Info("Trying to parse old style config.");
					_spa = UrlFormatter.ParseUrlConfig(spaConfig)?.Spa;
                    if (_spa != null)
                    {
                        Log.Info("Migrating to new SPA config.");
						SpaUtil.StoreSpa(_secureStorage, _spa);
                    }
                }

		        if (!_gotFullUrl && _spa != null && action.ControllerUrl != null)
		        {
		            // Shows only the left part of the SPA key followed by "...", so the full key
		            // never appears in the text box.
		            action.ControllerUrlDisplayString = action.ControllerUrlDisplayString + "/" + UrlFormatter.GetLeftSpaPart(_spa.Key) + "...";
		        }
		    }
        }
        
		protected override string AutoLoginText(ControllerUrlAction action)
		{
		    return string.Format(DisplayMessages.AutoLoginControllerUrlStatusMessage, UrlFormatter.UserifyControllerUrl(action.ControllerUrlDisplayString));
		}

		protected override bool CanAutoLogin(bool allowAutoLogin)
		{
			// Auto-login is possible when settings hold a URL or one was provided at construction.
			return _settingsManager.ControllerUrl != null || !string.IsNullOrEmpty(_provideControllerUrl);
		}

		protected override void RemoveErrorMessages(ControllerUrlAction action)
		{
			action.ControllerErrorMessage = null;
		}

		protected override void HandleInput(ControllerUrlAction action)
		{
		    if (action.ClearControllerUrl)
		    {
		        // Wipes all stored controller state before asking again, so the next submission
		        // starts from an empty setup.
		        RemoveSpaKeyAndUrlFromUi(action);
                RequestNewInput(action);
		        return;
		    }
            
		    // Normalize controller URL to format https://host
			var newUrl = UrlFormatter.NormalizedControllerUrl(action.ControllerUrlDisplayString, out var spaConfig);
			if (newUrl == null)
			{
				var errorMessage = DisplayMessages.InvalidControllerUrl;
                // A bare IPv6 address such as fe80::1 fails normalization; Uri.CheckHostName still
                // recognizes it, so the message adds a hint about the missing brackets.
                if (Uri.CheckHostName(action.ControllerUrlDisplayString) == UriHostNameType.IPv6)
                {
                    errorMessage += " " + DisplayMessages.MissingIpV6Brackets;
                }
                action.ControllerErrorMessage = new ErrorMessage(errorMessage);
                
                RequestNewInput(action);
			    return;
			}

		    if (!string.IsNullOrEmpty(ActionCenter.OneTimeCaFingerprint))
		    {
		        action.CaFingerprint = ActionCenter.OneTimeCaFingerprint;
		        // The one-time fingerprint is cleared once used, so it applies to this single
		        // submission. Setting _gotFullUrl lets a matching certificate be stored without a
		        // trust prompt.
		        ActionCenter.OneTimeCaFingerprint = null;
		        _gotFullUrl = true;
		    }

		    // Skips the shortened key that DefaultActionData appended, so resubmitting the
		    // displayed text unchanged does not parse it as a new config.
		    if (!string.IsNullOrEmpty(spaConfig) && !IsPlaceHolder(spaConfig))
			{
                Log.Info("Received a new URL config from user. Parsing..");
			    var urlConfig = UrlFormatter.ParseUrlConfig(spaConfig);
				if (urlConfig != null)
				{
					_spa = urlConfig.Spa;
					_loginData.FromUrlConfig(urlConfig);
                    // Runs after the one-time fingerprint, so a fingerprint from the URL config
                    // takes precedence.
                    action.CaFingerprint = urlConfig.CaFingerprint;
				}
			}

			Log.Info($"Setting controller URL to '{newUrl}'.");
			// Without a parsed or stored SPA config, the built-in one is used.
			var url = new Controller.Types.ControllerUrl(newUrl, _spa ?? SpaConfig.BuiltIn());
			string newCertificate;
			try
			{
				// During auto-login, the RequestNewInput calls on the failure paths are
				// suppressed, so the task stays incomplete and AutoLogin returns false.
				_controllerLoginApi.SetNewController(url, out newCertificate);
			}
			catch (ErrorMessageException e)
			{
			    action.ErrorMessage = e.UiError.GlobalError;
				action.ControllerErrorMessage = e.UiError.LocalError;

                RequestNewInput(action);
				return;
			}		

			_settingsManager.ControllerUrl = newUrl;
		    ActionCenter.ControllerUrl = newUrl;
			_loginData.ControllerUrl = url;
		    if (_spa != null)
		    {
		        SpaUtil.StoreSpa(_secureStorage, _spa);
		    }
		    else
		    {
                _secureStorage.ClearSpaConfig();
		    }
            // Reset on every successful registration; it is set to true again only on the
            // trust-prompt path below.
            _loginData.SwitchingController = false;

            if (newCertificate != null && !string.IsNullOrEmpty(action.CaFingerprint))
		    {
		        var newFingerprint = TrustCertificateLoginHandler.RetrieveCertificateInfo(newCertificate, CertificateInfoType.FingerprintSha256);
                if (newFingerprint == action.CaFingerprint)
		        {
		            Log.Info("The certificate provided by the controller matches the CA fingerprint in the URL. ");
                    // An interactive client that already had a stored URL and got no full URL or
                    // one-time fingerprint still prompts, even when the fingerprint matches.
                    if (!_settingsManager.IsService && _storedControllerUrl != null && !_gotFullUrl)
                    {
                        Log.Info("It's not a clean setup. For security reasons, user will be prompted certificate trust.");
						_loginData.NewCertificate = newCertificate;
		                _loginData.SwitchingController = true;
                        Finish(LoginState.TrustCertificate);
		                return;
		            }
                    else
                    {
                        Log.Info("It's a clean setup. Trusting the CA certificate provided from the controller.");
                        _secureStorage.StoreCaCertificate(newUrl.Host, newCertificate);
                        // No need to trust the CA certificate again.
					    newCertificate = null;
                    }
                }
		        else
		        {
		            Log.Warn("The certificate provided by the controller does not match the CA fingerprint in the URL. " +
		                     $"Expected: '{action.CaFingerprint}', Received: '{newFingerprint}'");
                    action.ControllerErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificateError);
                    RequestNewInput(action);
		            return;
		        }
		    }
            
            // A null certificate, or one storage already verifies, also leads to identity provider
            // selection.
            if (newCertificate != null && !_secureStorage.VerifyCertificate(newCertificate))
			{
				_loginData.NewCertificate = newCertificate;
				Finish(LoginState.TrustCertificate);
			}
			else
			{
                Log.Info("Certificate is already trusted. Moving on..");
				Finish(LoginState.IdentityProvider);
			}
		}

	    private static bool IsPlaceHolder(string spaConfig)
	    {
            return spaConfig.Length == 4 + "...".Length && spaConfig.EndsWith("...");
        }

	    private static bool HasConfig(Uri controllerUrl)
	    {
	        var spaConfig = UrlFormatter.GetUrlConfig(controllerUrl);
	        return !string.IsNullOrEmpty(spaConfig);
	    }

	    private void RemoveSpaKeyAndUrlFromUi(ControllerUrlAction action)
	    {
            _secureStorage.ClearSpaConfig();
            _spa = null;
		    action.HasSavedUrl = false;
	        // Resets the flag so the next submission is handled as a normal URL entry, not as
	        // another clear.
	        action.ClearControllerUrl = false;
	        action.CaFingerprint = null;
            _settingsManager.ControllerUrl = null;
            _settingsManager.SelectedProvider = null;
            ActionCenter.ControllerUrl = null;
            _loginData.Clear();
        }
        
		protected override void HandleCancel(ControllerUrlAction action)
		{
			// Cancel finishes back to this same controller URL state.
			Finish(LoginState.ControllerUrl);
		}
	}
}
