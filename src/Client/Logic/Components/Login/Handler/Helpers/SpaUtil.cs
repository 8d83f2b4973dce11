using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Login.Handler.Helpers
{
    public static class SpaUtil
    {
        public static SpaConfig ParseSpa(string spaConfig)
        {
            throw new NotImplementedException();
        }
        public static void StoreSpa(ISecureStorage secureStorage, SpaConfig spa)
        {
            throw new NotImplementedException();
        }
    }
}
