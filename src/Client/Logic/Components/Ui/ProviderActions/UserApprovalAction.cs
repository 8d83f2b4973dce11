using System;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class UserApprovalAction : Action<LiveRemedyActionContract>
    {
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
