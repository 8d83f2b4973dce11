/*
 * Hosts the client as a system service. Its business logic is built without waiting for readiness.
 * A ServiceListener accepts connections from the server factory, and a ServiceUiHandler wraps the
 * action center and configuration manager. Each connection is handled through a
 * HeadlessConnectionFactory that pairs a ConfigureParser over the configuration manager with that
 * UI handler.
 */
using System;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    public class ServiceApp : ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;
        private readonly ServiceUiHandler _serviceUiHandler;

        public ServiceApp(Client.Logic.Components.Ui.ActionCenter actionCenter, IServiceServerCommunicationFactory communicationServerFactory, IConfiguratorManager configurationManager, LogicFactory logicFactory)
            : base(logicFactory, false)
        {
            _serviceUiHandler = new ServiceUiHandler(actionCenter, configurationManager);
            _serviceListener = new ServiceListener(communicationServerFactory, new HeadlessConnectionFactory(new ConfigureParser(configurationManager), _serviceUiHandler));
        }

        /// <summary>
        /// Disposes the UI handler, tells the logic to shut down and joins its thread; joining
        /// needs StartService to have started the logic first.
        /// </summary>
        public void Stopping()
        {
            _serviceUiHandler.Dispose();
            ShutdownBusinessLogic();
            WaitForBusinessLogicThread();
        }

        /// <summary>
        /// The listener is disposed before the base class shuts down and disposes the business
        /// logic.
        /// </summary>
        public override void Dispose()
        {
            _serviceListener.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Starts the listener before the business logic. With blocking set to true, the call
        /// returns only after the logic thread ends.
        /// </summary>
        public void StartService(bool blocking = false)
        {
            // Add unhandled exceptions handler
            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException +=
                (sender, args) =>
                {
                    var exception = (Exception) args.ExceptionObject;
                    Debug.Log.Fatal($"[App: Unhandled exception '{exception}']");
                };

            _serviceListener.Start();

            StartBusinessLogic();

            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }
    }
}
