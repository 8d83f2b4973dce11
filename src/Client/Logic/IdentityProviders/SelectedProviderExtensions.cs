/*
 * Saves and restores the last chosen provider through ISettingsManager.SelectedProvider as UTF-8
 * JSON bytes. SetSelectedProvider writes the contract fields plus rememberMe and certificateName.
 * GetSelectedProvider rebuilds the provider through IdentityProvider.FromContract, then restores
 * those two extra fields for the provider kinds that have them. Passing null to the setter clears
 * the stored value, which the getter then reports as null.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// The provider chosen last, kept in the settings as JSON: the provider's list entry plus
    /// rememberMe and certificateName, never a password or token.
    /// </summary>
    public static class SelectedProviderExtensions
    {
        /// <summary>
        /// Null when none is stored or the stored one cannot be read.
        /// </summary>
        public static IdentityProvider GetSelectedProvider(this ISettingsManager settingsManager)
        {
            var stored = settingsManager.SelectedProvider;
            // A cleared (null) value and an empty value both mean nothing is stored.
            if (stored == null || stored.Length == 0)
            {
                return null;
            }

            try
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(stored));
                // FromContract returns null for an unknown Type, and the later steps tolerate
                // null, so such an entry yields null rather than an error.
                var provider = IdentityProvider.FromContract(json.ToObject<IdentityProviderContract>());
                (provider as IRememberMe)?.SetRememberMe(json.Value<bool>("rememberMe"));
                if (provider is CertificateIdentityProvider certificateProvider)
                {
                    certificateProvider.CertificateName = json.Value<string>("certificateName");
                }
                return provider;
            }
            catch (JsonException)
            {
                // Only Newtonsoft's JsonException family is caught here; any other exception
                // passes to the caller.
                return null;
            }
        }

        public static void SetSelectedProvider(this ISettingsManager settingsManager, IdentityProvider provider)
        {
            if (provider == null)
            {
                settingsManager.SelectedProvider = null;
                return;
            }

            var json = JObject.FromObject(new IdentityProviderContract
            {
                Id = provider.Id,
                Name = provider.Name,
                DisplayName = provider.DisplayName,
                Type = provider.Type,
                Default = provider.Default,
                RedirectUrl = (provider as SamlProvider)?.RedirectUrl
            });
            // Providers that do not implement IRememberMe are saved with rememberMe false, so the
            // key is always written.
            json["rememberMe"] = (provider as IRememberMe)?.RememberMe ?? false;
            // For a provider that is not a certificate provider this writes a null value, which
            // the getter ignores because it reads certificateName back only for certificate
            // providers.
            json["certificateName"] = (provider as CertificateIdentityProvider)?.CertificateName;
            // Formatting.None stores compact JSON with no whitespace.
            settingsManager.SelectedProvider = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        }
    }
}
