using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public abstract class ProviderHandler
    {
        protected ProviderHandler(IdentityProvider provider)
        {
        }
        public IdentityProvider Provider { get; set; }
        public abstract void CleanUp();
        public abstract void CleanTokenRenewal();
        public abstract void RenewToken(int timeLeft, System.Action done, bool useUi = true);
        public abstract void DisplayErrorMessage(ErrorMessage error);
        public abstract IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties);
    }
}
