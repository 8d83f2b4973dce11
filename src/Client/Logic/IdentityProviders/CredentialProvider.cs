using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// User name and password. The password is kept after use: silent renewal needs it.
    /// </summary>
    public class CredentialProvider : IdentityProvider
    {
        public Credentials Credentials { get; set; }

        public override string Type => "Credentials";

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return Credentials?.Username == null ? null : $"{Name}-{Credentials.Username}".ToLowerInvariant();
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory)
        {
            throw new NotImplementedException();
        }

        public override void AddAuthentication(AuthenticationRequestContract request)
        {
            request.Username = Credentials?.Username;
            request.Password = Credentials?.Password;
        }
    }
}
