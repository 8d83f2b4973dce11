/*
 * Sends an empty LiveUserApprovalContract; on reply, SubmitResponse calls Submit without reading
 * the reply contract.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// First-run approval; any answer counts as approval.
    /// </summary>
    public class UserApprovalAction : Action<LiveUserApprovalContract>
    {
        internal override LiveUserApprovalContract CreateContract()
        {
            return new LiveUserApprovalContract();
        }

        protected override void SubmitResponse(LiveUserApprovalContract contract)
        {
            Submit();
        }
    }
}
