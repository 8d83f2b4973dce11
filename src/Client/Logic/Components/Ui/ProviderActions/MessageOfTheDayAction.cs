/*
 * A remedy step that shows a message of the day. Its contract carries only the message, and any
 * reply is acknowledged by submitting without reading it.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : RemedyAction<LiveMotdActionContract>
    {
        public MessageOfTheDayAction(string message) : base(message)
        {
        }

        /// <summary>
        /// The body is empty: Ok neither submits nor changes state.
        /// </summary>
        public void Ok()
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        protected override void SubmitResponse(LiveMotdActionContract contract)
        {
            Log.Trace("[FeedTask: messageOfTheDay]");
            // The reply contract's contents are ignored.
            Submit();
        }

        protected override LiveMotdActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: messageOfTheDayAction]");
            return new LiveMotdActionContract(Message);
        }
    }
}
