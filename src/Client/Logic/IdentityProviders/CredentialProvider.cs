/*
 * Identity provider that copies the user name and password into the authentication request and
 * keeps a RememberMe flag through IRememberMe. The cookie key is built from the provider name and
 * user name.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// User name and password. The password is kept after use: silent renewal needs it.
    /// </summary>
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        public Credentials Credentials { get; set; }
        public bool RememberMe { get; private set; }

        public override string Type => "Credentials";

        public void SetRememberMe(bool rememberMe)
        {
            RememberMe = rememberMe;
        }

        public override void CopySettings(IdentityProvider other)
        {
            // Copies only RememberMe, and only from a different instance with the same Name;
            // credentials are never copied.
            if (other is CredentialProvider provider && provider != this && provider.Name == Name)
            {
                RememberMe = provider.RememberMe;
            }
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            // Null without a user name; for example Name "Corp" and user "Alice" give
            // "corp-alice".
            return Credentials?.Username == null ? null : $"{Name}-{Credentials.Username}".ToLowerInvariant();
        }

        public override ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory)
        {
            return new CredentialProviderHandler(this);
        }

        public override void AddAuthentication(AuthenticationRequestContract request)
        {
            // With no Credentials both fields are set to null.
            request.Username = Credentials?.Username;
            request.Password = Credentials?.Password;
        }
    }
}
