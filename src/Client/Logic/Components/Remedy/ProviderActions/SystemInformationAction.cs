/*
 * Specialises the generic remedy action for a plain informational message: the outgoing contract
 * carries only the message text, and any reply counts as the acknowledgement.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Remedy.ProviderActions
{
    /// <summary>
    /// Information for the user that only needs acknowledging.
    /// </summary>
    public class SystemInformationAction : RemedyAction<LiveSystemInformationContract>
    {
        public SystemInformationAction(string message) : base(message)
        {
        }

        /// <summary>
        /// The reply's content is never read; receiving a reply at all completes the action through
        /// Submit.
        /// </summary>
        protected override void SubmitResponse(LiveSystemInformationContract contract)
        {
            Submit();
        }

        protected override LiveSystemInformationContract CreateRemedyContract()
        {
            return new LiveSystemInformationContract { Message = Message };
        }
    }
}
