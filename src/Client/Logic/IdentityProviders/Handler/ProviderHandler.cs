using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// What the signed-in logic asks of a sign-in method: token renewal, errors to show and the
    /// prompt for a password a gateway asks again. Without a user step, renewal is done at once.
    /// </summary>
    public abstract class ProviderHandler
    {
        protected ProviderHandler(IdentityProvider provider)
        {
            Provider = provider;
        }

        public IdentityProvider Provider { get; }

        public virtual void CleanUp()
        {
        }

        public virtual void CleanTokenRenewal()
        {
        }

        public virtual void RenewToken(int timeLeft, System.Action done, bool useUi = true)
        {
            done();
        }

        public virtual void DisplayErrorMessage(ErrorMessage error)
        {
        }

        public abstract IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties);
    }
}
