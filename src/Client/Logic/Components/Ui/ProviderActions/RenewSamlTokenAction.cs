using System;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewSamlTokenAction : Action<LiveRemedyActionContract>
    {
        public RenewSamlTokenAction(string providerName, int timeLeft)
        {
        }
        internal override LiveRemedyActionContract CreateContract()
        {
            throw new NotImplementedException();
        }
        protected override void SubmitResponse(LiveRemedyActionContract contract)
        {
            throw new NotImplementedException();
        }
    }
}
