/*
 * Collects a username, password, remember-me choice and credential-storage flag for credential
 * login, and echoes them back in a contract with any credential error. Input comes from the app
 * through SubmitResponse, or from stored configuration through ServiceResponse. Both paths go
 * through Submit, which stores every field and then calls SubmitWithLinks.
 */
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction<LiveCredentialProviderContract>
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
        public bool CredentialStorageAvailable { get; set; }
        public ErrorMessage CredentialsErrorMessage { get; set; }

        /// <summary>
        /// credentialStorageAvailable defaults to true, and neither SubmitResponse nor
        /// ServiceResponse passes it, so both paths set it to true. All fields are assigned before
        /// SubmitWithLinks so the submission sees the complete input.
        /// </summary>
        public void Submit(string username, string password, bool rememberMe, bool gotoControllerUrl = false, bool gotoProvider = false, bool credentialStorageAvailable = true)
        {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            CredentialStorageAvailable = credentialStorageAvailable;

            SubmitWithLinks(gotoControllerUrl, gotoProvider);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Merges the base ErrorMessage with the credential-specific one.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, CredentialsErrorMessage);
        }

        protected override void SubmitResponse(LiveCredentialProviderContract contract)
        {
            Log.Trace("[FeedTask: credentialsAction]");
            // The password is masked in the log; only the username and rememberMe appear.
            Log.Debug($"username '{contract.Username}', password '*****', rememberMe '{contract.RememberMe}'");

            Submit(contract.Username, contract.Password, contract.RememberMe, contract.GotoControllerUrl, contract.GotoProvider);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            // Stored credentials are always submitted with rememberMe true and with both
            // navigation flags false.
            Submit(credentials.Username, credentials.Password, true);
        }

        protected override LiveCredentialProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: credentialLoginAction]");
            return new LiveCredentialProviderContract
            {
                Username = Username,
                Password = Password,
                RememberMe = RememberMe,
                CredentialStorageAvailable = CredentialStorageAvailable,
                CredentialsErrorMessage = ErrorMessage.HasError(CredentialsErrorMessage) ? CredentialsErrorMessage.Message : null
            };
        }
    }
}
