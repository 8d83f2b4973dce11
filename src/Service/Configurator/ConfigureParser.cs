using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Url;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// Applies configurator requests to the stored service configuration.
    /// </summary>
    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configuratorManager;

        public ConfigureParser(IConfiguratorManager configuratorManager)
        {
            _configuratorManager = configuratorManager;
        }

        /// <summary>
        /// The address is stored as given (a URL config in its path is kept for the address step).
        /// </summary>
        public void SetControllerUrl(string url)
        {
            if (UrlFormatter.NormalizedControllerUrl(url) == null)
            {
                throw new ArgumentException($"Invalid controller URL '{url}'");
            }
            _configuratorManager.ServiceControllerUrl = url;
        }

        /// <summary>
        /// An empty provider name keeps the stored provider.
        /// </summary>
        public void SetLogin(string username, string password, string providerName)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("A user name is required");
            }
            _configuratorManager.StoreCredentials(new Credentials(username, password));
            if (!string.IsNullOrEmpty(providerName))
            {
                _configuratorManager.ServiceProvider = providerName;
            }
        }
    }
}
