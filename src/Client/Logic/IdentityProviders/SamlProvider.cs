using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Browser sign-in: without a Token the controller answers 303 with the page to open, which
    /// SeeOther keeps in RedirectUrl; the SAML response posted back becomes the Token.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        public string RedirectUrl { get; set; }
        public string Token { get; set; }

        public override string Type => "Saml";

        public override bool RequireUiAction()
        {
            return true;
        }

        public override void SeeOther(string location)
        {
            RedirectUrl = location;
        }

        public override void DiscardToken()
        {
            Token = null;
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory)
        {
            return providerHandlerFactory.CreateSamlHandler(this, actionCenterProvider);
        }

        public override void AddAuthentication(AuthenticationRequestContract request)
        {
            request.SamlResponse = Token;
        }
    }
}
