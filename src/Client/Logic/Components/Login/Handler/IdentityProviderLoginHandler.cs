/*
 * Runs the login step where the user picks an identity provider on the chosen controller.
 * CheckPrerequisites fetches the provider list, turns fetch failures into ErrorMessageException,
 * and applies the default remember-me option. DefaultActionData first honours a provider name from
 * LoginData, finishing at once with GotoAuthentication set. Otherwise it preselects the preferred
 * or stored provider. HandleInput resolves the choice, records it in LoginData, settings and the
 * action center, and finishes with SelectedProvider. FindProvider serves both, looking in the
 * fetched list before asking the API.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class IdentityProviderLoginHandler : LoginHandler<IdentityProviderAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;

        private List<IdentityProvider> _providers;
        private readonly IdentityProvider _storedProvider;
        private readonly string _preferredProvider;
        private readonly LoginData _loginData;

        public IdentityProviderLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager, LoginData loginData) :
            this(new IdentityProviderAction(), actionCenter, controllerLoginApi, settingsManager, loginData)
        {
        }

        public IdentityProviderLoginHandler(IdentityProviderAction action, IActionCenterProvider actionCenter, 
            IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager,
            LoginData loginData) : base(action, actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            // The preferred and previously selected providers are read once, at construction, so
            // later settings changes do not affect this instance.
            _preferredProvider = _settingsManager.PreferredProvider;
            _storedProvider = _settingsManager.GetSelectedProvider();
            _loginData = loginData;
        }

        public override void CheckPrerequisites()
        {
            // Pre-fetch identity providers
            try
            {
                _providers = _controllerLoginApi.GetProviders();
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_loginData.ControllerUrl}'. Details: {e.Message}]");
                // Each fetch failure is logged with the controller URL and rethrown as a message
                // the UI can display.
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller {_loginData.ControllerUrl} was not accepted. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving providers from controller '{_loginData.ControllerUrl}' has failed. Details: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }

            SetProviderDefaultOptions(_providers);
        }

        private void SetProviderDefaultOptions(List<IdentityProvider> providers)
        {
            // A null provider list is tolerated; only providers implementing IRememberMe receive
            // the default.
            foreach (var provider in providers ?? new List<IdentityProvider>())
                (provider as IRememberMe)?.SetRememberMe(_settingsManager.DefaultRememberMe);
        }

        protected override void DefaultActionData(IdentityProviderAction action)
        {
            action.Providers = _providers;
            action.ControllerUrl = _loginData.ControllerUrl.Url;

            IdentityProvider storedProvider = null;
            if (_loginData.IdentityProviderName != null)
            {
                var provider = FindProvider(_loginData.IdentityProviderName);
                if (provider != null)
                {
                    // A provider named in LoginData wins over all other choices and skips user
                    // input; Start sees GotoAuthentication and returns the already completed task.
                    HandleProfileProvider(action, provider);
                    return;
                }
            }

            if (_storedProvider != null)
            {
                // The stored provider is matched by its name first, then by its display name.
                storedProvider = FindProvider(_storedProvider.Name) ?? FindProvider(_storedProvider.DisplayName);
            }

            // Is the provider we stored still valid?
            var storedProviderValid = storedProvider != null;
            var preferredIdp = FindProvider(_preferredProvider);
            var haveValidPreferredIdp = preferredIdp != null;

            // Check whether user is forcing us to use the preferred provider
            if (haveValidPreferredIdp && _settingsManager.IsService || haveValidPreferredIdp && !storedProviderValid)
            {
                action.SelectListProvider = preferredIdp;
            }
            else if (storedProviderValid)
            {
                action.SelectListProvider = storedProvider;
            }
            else
            {
                action.SelectListProvider = null;
            }

        }

        protected override string AutoLoginText(IdentityProviderAction action)
        {
            return DisplayMessages.AutoLoginIdpStatusMessage;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Auto-login is possible when a provider was stored or a preferred one is configured.
            return _storedProvider != null || !string.IsNullOrEmpty(_preferredProvider);
        }

        /// <summary>
        /// The base class already clears the general error message, and nothing specific to this
        /// step is cleared here.
        /// </summary>
        protected override void RemoveErrorMessages(IdentityProviderAction action)
        {
        }

        protected override void HandleInput(IdentityProviderAction action)
        {
            IdentityProvider provider;
            try
            {
                // A typed provider name takes precedence over the list selection. FindProvider may
                // call the API, which is why exceptions are caught and shown as an internal error.
                provider = !string.IsNullOrEmpty(action.SelectedProviderName)
                    ? FindProvider(action.SelectedProviderName)
                    : action.SelectListProvider;
            }
            catch (Exception e)
            {
                Log.Error($"Validating identity provider '{action.SelectedProviderName}' has failed. Reason: {e.Message}");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);

                RequestNewInput(action);

                return;
            }

            if (provider == null)
            {
                // A null name leaves the task pending without finishing, so an auto-login attempt
                // reports false. An empty name with no list selection falls through to the
                // validation error.
                if (action.SelectedProviderName == null)
                {
                    // Nothing selected. User clicks 'Back' to change to a previous controller for example.
                    return;
                }

                Log.Info($"Provider '{action.SelectedProviderName}' could not be found.");
                action.ValidationError = DisplayMessages.InvalidIdentityProvider;

                RequestNewInput(action);
            }
            else
            {
                action.SelectListProvider = provider;
                // Carries settings from the previously stored provider over to the chosen one
                // before it is saved as the selection.
                provider.CopySettings(_storedProvider);

                _loginData.IdentityProvider = provider;
                _settingsManager.SetSelectedProvider(provider);
                ActionCenter.IdentityProviderName = provider.DisplayName;

                Log.Info($"Provider '{provider.DisplayName}' selected.");
                Finish(LoginState.SelectedProvider);
            }
        }

        private void HandleProfileProvider(IdentityProviderAction action, IdentityProvider provider)
        {
            action.SelectListProvider = provider;
            provider.CopySettings(_storedProvider);

            _loginData.IdentityProvider = provider;
            _settingsManager.SetSelectedProvider(provider);
            ActionCenter.IdentityProviderName = provider.DisplayName;
            // Clearing the name makes the profile-driven choice apply only once; a later pass
            // falls back to the stored or preferred provider.
            _loginData.IdentityProviderName = null;

            action.GotoAuthentication = true;

            Log.Info($"Provider '{provider.DisplayName}' selected from LoginProfile.");
            Finish(LoginState.SelectedProvider);
        }

        private IdentityProvider FindProvider(string name)
        {
            // Blank names return null without an API call, which covers an unset preferred
            // provider.
            if (string.IsNullOrWhiteSpace(name)) return null;

            // Try to find in already fetched providers
            var provider = _providers?.GetProviderFromAnyName(name);
            if (provider == null)
            {
                // Not in already fetched providers. Try to find via API.
                provider = _controllerLoginApi.FetchIdentityProviderByName(name);
            }

            return provider;
        }

        protected override void HandleCancel(IdentityProviderAction action)
        {
            Finish(LoginState.ControllerUrl);
        }
    }
}
