using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service.Headless
{
    /// <summary>
    /// The service link's RPC surface: LiveRpc (main-only methods refused) plus the configurator
    /// methods. Method names are the wire names.
    /// </summary>
    public class HeadlessRpc : LiveRpc
    {
        private readonly ConfigureParser _parser;
        private readonly ServiceUiHandler _handler;
        private readonly HeadlessCommunication _communication;

        public HeadlessRpc(LiveLogic logic, ConfigureParser parser, ServiceUiHandler handler, HeadlessCommunication communication) : base(logic)
        {
            _parser = parser;
            _handler = handler;
            _communication = communication;
        }

        public void setControllerUrl(string url)
        {
            Log.Info($"Configurator sets the controller URL '{url}'");
            _handler.ChangeConfiguration(() => _parser.SetControllerUrl(url));
        }

        public void login(string username, string password, string providerName)
        {
            Log.Info($"Configurator sets the login of '{username}' (provider '{providerName}')");
            _handler.ChangeConfiguration(() => _parser.SetLogin(username, password, providerName));
        }

        public LiveAppStatusContract getAppStatus()
        {
            return _handler.GetAppStatus();
        }

        /// <summary>
        /// Answered, then only this connection is closed; the service keeps running.
        /// </summary>
        public void exit()
        {
            Log.Info("Configurator leaves");
            _communication.CloseAfterReply();
        }
    }
}
