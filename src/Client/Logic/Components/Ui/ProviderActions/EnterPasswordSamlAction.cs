/*
 * A remedy step for a SAML password prompt. It carries a name and a message fixed at construction
 * and sends them with ShowSuccessfulCheck, with the name placed before the message in the
 * contract. Any reply is acknowledged by submitting without reading the contract.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordSamlAction : RemedyAction<LiveEnterPasswordSamlActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        public string Name { get; }

        public EnterPasswordSamlAction(string name, string message, RemedyProperties remedyProperties) : base(message)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }
        
        protected override void SubmitResponse(LiveEnterPasswordSamlActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordSamlAction]");
            // The reply contract's contents are ignored.
            Submit();
        }

        protected override LiveEnterPasswordSamlActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: enterPasswordSaml]");
            return new LiveEnterPasswordSamlActionContract(Name, Message, ShowSuccessfulCheck);
        }
    }
}
