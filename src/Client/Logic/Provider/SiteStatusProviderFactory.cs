/*
 * Builds a SiteStatusProvider for each sign-in. The token provider, certificate provider,
 * controller API and untrusted-claims handler are fixed when the factory is made. The controller
 * URL and the identity provider come from the LoginData passed to Create.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ControllerApi controllerApi, IUntrustedClaimsHandler untrustedClaimsHandler)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            // Each call makes a new provider; only the four injected objects are shared between
            // the providers it creates.
            return new SiteStatusProvider(loginData.ControllerUrl, loginData.IdentityProvider, _tokenProvider,
                _certificateProvider, _controllerApi, _untrustedClaimsHandler);
        }
    }
}
