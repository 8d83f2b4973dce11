using System;
using System.Collections.Generic;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Extensions
{
    public static class IdentityProviderListExtensions
    {
        public static IdentityProvider GetProviderFromAnyName(this List<IdentityProvider> providers, string name)
        {
            throw new NotImplementedException();
        }
    }
}
