/*
 * A remedy step that reports a client update's state and link to the app, and submits on any reply
 * without reading it. It has no constructor, so the parameterless RemedyAction constructor runs
 * and leaves Message null.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class NewClientUpdateAction : RemedyAction<LiveNewClientUpdateContract>
    {
        public NewClientUpdateState UpdateState { get; set; }
        public string UpdateLink { get; set; }

        protected override void SubmitResponse(LiveNewClientUpdateContract contract)
        {
            Submit();
        }

        protected override LiveNewClientUpdateContract CreateRemedyContract()
        {
            Log.Debug("[Contract: NewClientUpdateAction]");
            return new LiveNewClientUpdateContract()
            {
                UpdateState = UpdateState.ToString(),
                UpdateLink = UpdateLink
            };
        }
    }
}
