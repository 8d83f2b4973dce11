using Shared.Client.App.Interfaces;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        public ConfigureParser(IConfiguratorManager configuratorManager)
        {
        }
    }
}
