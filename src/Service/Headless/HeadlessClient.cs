using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Service.Headless
{
    /// <summary>
    /// Headless mode: the logic without any client, signing in from the stored settings; steps
    /// that auto-login cannot take are answered from the service configuration.
    /// </summary>
    public class HeadlessClient : HeadlessApp
    {
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessClient(LogicFactory logicFactory, ActionCenter actionCenter, IConfiguratorManager configuratorManager)
            : base(logicFactory)
        {
            _serviceUiHandler = new ServiceUiHandler(actionCenter, configuratorManager);
        }

        /// <summary>
        /// Asks the logic to end; RunUntilExit returns once it has.
        /// </summary>
        public void Stop()
        {
            _serviceUiHandler.Dispose();
            ShutdownBusinessLogic();
        }

        public override void Dispose()
        {
            _serviceUiHandler.Dispose();
            base.Dispose();
        }
    }
}
