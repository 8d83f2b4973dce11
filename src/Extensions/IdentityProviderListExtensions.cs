using System;
using System.Collections.Generic;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Extensions
{
    public static class IdentityProviderListExtensions
    {
        /// <summary>
        /// The provider whose name, else whose display name, matches exactly, else ignoring case;
        /// null when none does.
        /// </summary>
        public static IdentityProvider GetProviderFromAnyName(this List<IdentityProvider> providers, string name)
        {
            return providers.Find(p => p.Name == name)
                   ?? providers.Find(p => p.DisplayName == name)
                   ?? providers.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? providers.Find(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
