/*
 * A remedy step that asks for a credentials password. It stores the entered text in Password and
 * then submits. Input arrives from the app through SubmitResponse, or directly through
 * SubmitPassword. The outgoing contract carries the message and ShowSuccessfulCheck but never the
 * password.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : RemedyAction<LiveEnterPasswordCredentialsActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// Password can only be set through SubmitPassword.
        /// </summary>
        public string Password { get; private set; }

        public EnterPasswordCredentialsAction(string message, RemedyProperties remedyProperties) : base(message)
        {
            RemedyProperties = remedyProperties;
        }

        public void SubmitPassword(string password)
        {
            // The password is stored before Submit so that the submission can read it; a null
            // password is stored as null.
            Password = password;
            Submit();
        }

        public override string ToString()
        {
            // Only whether a password is present is printed, for example "Password: True", never
            // its value.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password != null}";
        }

        protected override void SubmitResponse(LiveEnterPasswordCredentialsActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordCredentialAction]");
            SubmitPassword(contract.Password);
        }

        protected override LiveEnterPasswordCredentialsActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: enterPasswordCredential]");
            return new LiveEnterPasswordCredentialsActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
