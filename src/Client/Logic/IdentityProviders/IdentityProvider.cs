using System;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    public abstract class IdentityProvider
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Default { get; set; }
        public string GetName()
        {
            throw new NotImplementedException();
        }
        public void CopySettings(IdentityProvider other)
        {
            throw new NotImplementedException();
        }
        public bool RequireUiAction()
        {
            throw new NotImplementedException();
        }
        public void SeeOther(string location)
        {
            throw new NotImplementedException();
        }
        public string CreateDistinguishedOnBoardingCookieKey()
        {
            throw new NotImplementedException();
        }
        public void DiscardToken()
        {
            throw new NotImplementedException();
        }
        public ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory)
        {
            throw new NotImplementedException();
        }
    }
}
