using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Login step for browser sign-in: submitting opens the browser; Message tells the user to
    /// continue there.
    /// </summary>
    public class SamlLoginAction : AuthenticationLoginAction<LiveSamlLoginContract>
    {
        public string Message { get; set; }

        protected override void SubmitResponse(LiveSamlLoginContract contract)
        {
            Log.Trace("[FeedTask: samlLoginAction]");
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveSamlLoginContract CreateLoginContract()
        {
            return new LiveSamlLoginContract { Message = Message };
        }
    }
}
