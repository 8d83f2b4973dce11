using Shared.Service.Configurator;

namespace Shared.Service.Headless
{
    public class HeadlessConnectionFactory
    {
        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
        }
    }
}
