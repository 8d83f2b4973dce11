/*
 * Makes every onboarding login step reject service-driven responses, using an onboarding-specific
 * exception instead of LoginAction's generic one.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class OnboardingLoginAction<TContract> : LoginAction<TContract> where TContract : LiveLoginContract
    {
        public override void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }
}
