/*
 * The base for login steps. It holds the navigation flags, controller URL, identity provider name,
 * authenticating state and wizard flag that every login contract shares. CreateContract asks the
 * subclass for its specific contract and then overlays these common fields on it. PlapResponse and
 * ServiceResponse route non-interactive input to subclasses, and the default implementation
 * throws.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Actions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction<TContract> : Action<TContract>, ILoginAction where TContract : LiveLoginContract
    {
        public bool GotoProvider { get; set; }
        public bool GotoControllerUrl { get; set; }
        public bool GotoAuthentication { get; set; }
        public string IdentityProviderName { get; set; }
        public Uri ControllerUrl { get; set; }
        public bool Authenticating { get; set; }
        /// <summary>
        /// The wizard starts enabled unless it is set otherwise.
        /// </summary>
        public bool WizardEnabled { get; set; } = true;

        public void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false)
        {
            // Both flags are stored before Submit so the submission sees the requested navigation.
            GotoControllerUrl = gotoControllerUrl;
            GotoProvider = gotoProvider;
            Submit();
        }
        internal override TContract CreateContract()
        {
            var logInContract = CreateLoginContract();
            logInContract.IdentityProviderName = IdentityProviderName;
            // Fills in the URL only when the subclass left it null; ControllerUrlAction sets it to
            // the raw input, so that input wins over the formatted Uri.
            logInContract.InputtedControllerUrl = logInContract.InputtedControllerUrl ?? UrlFormatter.UserifyControllerUrl(ControllerUrl);
            logInContract.Authenticating = Authenticating;
            logInContract.WizardEnabled = WizardEnabled;
            return logInContract;
        }
        
        public void PlapResponse(IConfiguratorManager configurationManager)
        {
            // Delegates directly to ServiceResponse, so the behaviour is whatever the subclass
            // overrides.
            ServiceResponse(configurationManager);
        }

        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // Subclasses without an override reject non-interactive input with
            // ProviderNotSupportedException.
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }

        protected abstract TContract CreateLoginContract();
    }
}
