/*
 * Handler for the certificate sign-in method. Its one override builds the prompt for a re-entered
 * password and gives it the provider's own CreateSignedData method.
 */
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class CertificateProviderHandler : ProviderHandler
    {
        public CertificateProviderHandler(CertificateIdentityProvider provider) : base(provider)
        {
        }

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            // The cast cannot fail: the constructor only accepts a CertificateIdentityProvider,
            // and Provider has no setter.
            return new EnterPasswordCertificateAction(message, remedyProperties, ((CertificateIdentityProvider)Provider).CreateSignedData);
        }
    }
}
