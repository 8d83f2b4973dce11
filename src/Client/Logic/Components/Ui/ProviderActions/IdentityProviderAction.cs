/*
 * Offers a list of identity providers and records which one was chosen. A choice arrives through
 * Submit, from the app's contract through SubmitResponse, or from configuration through
 * ServiceResponse; each stores SelectedProviderName and then calls SubmitWithLinks.
 * CreateLoginContract reports the provider names, the default provider, the selection and any
 * validation error.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class IdentityProviderAction : LoginAction<LiveIdentityProviderContract>
    {
        public List<IdentityProvider> Providers { get; set; }
        public IdentityProvider SelectListProvider { get; set; }
        public string SelectedProviderName { get; set; }
        /// <summary>
        /// Only code in the same assembly can set this.
        /// </summary>
        public string ValidationError { get; internal set; }

        public void Submit(string selectedProvider, bool gotoControllerUrl = false, bool gotoProvider = false)
        {
            SelectedProviderName = selectedProvider;
            SubmitWithLinks(gotoControllerUrl, gotoProvider);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // ValidationError is wrapped in a new ErrorMessage on every call, including when it is
            // null.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, new ErrorMessage(ValidationError));
        }

        protected override void SubmitResponse(LiveIdentityProviderContract contract)
        {
            Log.Debug($"provider '{contract.SelectedProvider}'");
            Submit(contract.SelectedProvider, contract.GotoControllerUrl, contract.GotoProvider);
        }


        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // gotoControllerUrl is passed as false explicitly, and gotoProvider takes its default
            // of false.
            Submit(configurationManager.ServiceProvider, false);
        }
        
        protected override LiveIdentityProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: identityProviderAction]");
            var contract = new LiveIdentityProviderContract
            {
                ValidationErrorMessage = ValidationError,
                Providers = Providers?.Select(p => p.GetName()).ToArray()
            };
            // The first provider flagged Default is used; with none, or with no list, this is
            // null.
            contract.DefaultProvider = Providers?.Find(p => p.Default)?.GetName();
            // The selection reported comes from SelectListProvider, not SelectedProviderName, and
            // nothing in this class links the two.
            contract.SelectedProvider = SelectListProvider?.GetName();
            return contract;
        }
    }
}
