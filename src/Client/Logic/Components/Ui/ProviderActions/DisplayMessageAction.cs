/*
 * A remedy step that only shows a message; its contract carries the message, and any reply from
 * the app is acknowledged by submitting without reading the contract.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : RemedyAction<LiveDisplayMesssageActionContract>
    {
        public DisplayMessageAction(string message) : base(message)
        {
        }

        /// <summary>
        /// The body is empty: calling Ok neither submits nor changes any state.
        /// </summary>
        public void Ok()
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        protected override void SubmitResponse(LiveDisplayMesssageActionContract contract)
        {
            Log.Trace("[FeedTask: displayMessage]");
            // Nothing in the reply contract is read; receiving it is enough to submit.
            Submit();
        }

        protected override LiveDisplayMesssageActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: displayMessageAction]");
            return new LiveDisplayMesssageActionContract(Message);
        }
    }
}
