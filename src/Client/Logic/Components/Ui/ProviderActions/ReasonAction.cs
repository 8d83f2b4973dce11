/*
 * A remedy step that asks for a reason. It holds a claims suffix fixed at construction and stores
 * the reason entered. A reply from the app passes through SubmitReason, which stores the reason
 * and then submits.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ReasonAction : RemedyAction<LiveReasonActionContract>
    {
        /// <summary>
        /// ClaimsSuffix is kept on the action but is not placed in the outgoing contract.
        /// </summary>
        public string ClaimsSuffix { get; }
        public string Reason { get; set; }
        
        public ReasonAction(string claimsSuffix, string message) : base(message)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public void SubmitReason(string reason)
        {
            // The reason is stored before Submit so the submission can read it.
            Reason = reason;
            Submit();
        }

        public override string ToString()
        {
            return "ClaimsSuffix: " + ClaimsSuffix + ", Message: " + Message + ", Reason: " + Reason;
        }

        protected override void SubmitResponse(LiveReasonActionContract contract)
        {
            Log.Trace("[FeedTask: reasonAction]");
            SubmitReason(contract.Reason);
        }

        protected override LiveReasonActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: reasonAction]");
            // The outgoing contract holds the message and ShowSuccessfulCheck but not Reason or
            // ClaimsSuffix.
            return new LiveReasonActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
