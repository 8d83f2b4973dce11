using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A sign-in method of the controller. Each kind fills its own part of the authentication
    /// request.
    /// </summary>
    public abstract class IdentityProvider
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Default { get; set; }

        /// <summary>
        /// "Credentials", "Certificate" or "Saml", as in the controller's provider list.
        /// </summary>
        public abstract string Type { get; }

        public string GetName()
        {
            return string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;
        }

        /// <summary>
        /// Takes over the user's settings from other when it is the same provider.
        /// </summary>
        public virtual void CopySettings(IdentityProvider other)
        {
        }

        /// <summary>
        /// True when a new claims token needs the user (browser sign-in).
        /// </summary>
        public virtual bool RequireUiAction()
        {
            return false;
        }

        public virtual void SeeOther(string location)
        {
        }

        /// <summary>
        /// The per-user part of the on-boarding cookie key, or null when no cookie is kept.
        /// </summary>
        public virtual string CreateDistinguishedOnBoardingCookieKey()
        {
            return null;
        }

        /// <summary>
        /// Forgets one-time secrets after they were used.
        /// </summary>
        public virtual void DiscardToken()
        {
        }

        public abstract ProviderHandler CreateHandler(IActionCenterProvider actionCenterProvider, ProviderHandlerFactory providerHandlerFactory);

        /// <summary>
        /// Fills the provider's part of the request (credentials, SAML response or signed data).
        /// </summary>
        public abstract void AddAuthentication(AuthenticationRequestContract request);

        /// <summary>
        /// The provider for an entry of the controller's list; null for an unknown type.
        /// </summary>
        public static IdentityProvider FromContract(IdentityProviderContract contract)
        {
            IdentityProvider provider = contract.Type switch
            {
                "Credentials" => new CredentialProvider(),
                "Certificate" => new CertificateIdentityProvider(),
                "Saml" => new SamlProvider { RedirectUrl = contract.RedirectUrl },
                _ => null
            };
            if (provider != null)
            {
                provider.Id = contract.Id;
                provider.Name = contract.Name;
                provider.DisplayName = string.IsNullOrEmpty(contract.DisplayName) ? contract.Name : contract.DisplayName;
                provider.Default = contract.Default;
            }
            return provider;
        }
    }
}
