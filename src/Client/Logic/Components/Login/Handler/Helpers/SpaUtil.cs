using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Login.Handler.Helpers
{
    /// <summary>
    /// SPA settings in secure storage, as JSON {"name","key"}.
    /// </summary>
    public static class SpaUtil
    {
        /// <summary>
        /// Null when the text is not in this format (e.g. an old URL config).
        /// </summary>
        public static SpaConfig ParseSpa(string spaConfig)
        {
            try
            {
                var spa = JsonConvert.DeserializeObject<SpaConfig>(spaConfig);
                return spa?.Key == null && spa?.Name == null ? null : spa;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static void StoreSpa(ISecureStorage secureStorage, SpaConfig spa)
        {
            secureStorage.StoreSpaConfig(JsonConvert.SerializeObject(spa));
        }
    }
}
