using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user to sign in to the SAML provider again; TimeLeft is the seconds until the
    /// current session is revoked. Confirming starts the browser sign-in.
    /// </summary>
    public class RenewSamlTokenAction : Action<LiveRenewSamlTokenContract>
    {
        public string ProviderName { get; }
        public int TimeLeft { get; }

        public RenewSamlTokenAction(string providerName, int timeLeft)
        {
            ProviderName = providerName;
            TimeLeft = timeLeft;
        }

        internal override LiveRenewSamlTokenContract CreateContract()
        {
            return new LiveRenewSamlTokenContract { Name = ProviderName, TimeLeft = TimeLeft };
        }

        protected override void SubmitResponse(LiveRenewSamlTokenContract contract)
        {
            Submit();
        }
    }
}
