using System;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders
{
    public static class IDefaultsManager_SelectedProvider
    {
        public static IdentityProvider GetSelectedProvider(this ISettingsManager settingsManager)
        {
            throw new NotImplementedException();
        }
        public static void SetSelectedProvider(this ISettingsManager settingsManager, IdentityProvider provider)
        {
            throw new NotImplementedException();
        }
    }
}
