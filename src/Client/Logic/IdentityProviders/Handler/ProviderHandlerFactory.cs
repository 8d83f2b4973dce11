/*
 * Builds provider handlers by letting the IdentityProvider choose its own handler type, which
 * calls back into this factory.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {
        public ProviderHandler CreateProviderHandler(IActionCenterProvider actionCenterProvider, IdentityProvider provider)
        {
            return provider.CreateHandler(actionCenterProvider, this);
        }

        /// <summary>
        /// Virtual, so a subclass can return another SamlHandler.
        /// </summary>
        public virtual SamlHandler CreateSamlHandler(SamlProvider samlProvider, IActionCenterProvider actionCenterProvider)
        {
            return new SamlHandler(samlProvider, actionCenterProvider);
        }
    }
}
