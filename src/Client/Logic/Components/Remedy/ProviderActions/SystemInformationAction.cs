using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Remedy.ProviderActions
{
    public class SystemInformationAction : RemedyAction<LiveSystemInformationContract>
    {
        public SystemInformationAction(string message)
        {
        }
        protected override void SubmitResponse(LiveSystemInformationContract contract)
        {
            throw new NotImplementedException();
        }
        protected override LiveSystemInformationContract CreateRemedyContract()
        {
            throw new NotImplementedException();
        }
    }
}
