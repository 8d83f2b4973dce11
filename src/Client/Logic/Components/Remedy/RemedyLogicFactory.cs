/*
 * Stores the services that stay the same across logins and, for each login, builds a new
 * ActionLifeCycleLogic from them plus that login's identity provider. The constructor only keeps
 * references, and Create adds the one per-login value.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Remedy
{
    public class RemedyLogicFactory
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;

        public RemedyLogicFactory(IActionCenterProvider actionCenter, IRemedyActionHandler remedyActionHandler,
            IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory)
        {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
        }

        /// <summary>
        /// Throws NullReferenceException when loginData is null; nothing is cached, so two calls
        /// with the same login give two independent logic objects.
        /// </summary>
        public ActionLifeCycleLogic Create(LoginData loginData)
        {
            return new ActionLifeCycleLogic(_actionCenter, _remedyActionHandler, _untrustedClaimsHandler,
                _providerHandlerFactory, loginData.IdentityProvider);
        }
    }
}
