/*
 * Application host that runs the business logic inherited from ApplicationContext alongside a
 * service listener made by the injected factory. Run starts both and returns. RunUntilExit starts
 * both, blocks until the business logic thread ends, and then disposes the listener. Each
 * unhandled exception in the AppDomain is logged as fatal.
 */
using System;
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        public const bool DefaultQuitOnConnectionLost = true;

        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;

        public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory) : base(logicConfig)
        {
            _serviceListenerFactory = serviceListenerFactory;

            // Add unhandled exceptions handler
            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException +=
                (sender, args) =>
                {
                    var exception = (Exception) args.ExceptionObject;
                    Log.Fatal(string.Format("[App: Unhandled exception '{0}']", exception));
                };
        }

        public override void Dispose()
        {
            // The listener is disposed before the base class shuts down and disposes the business
            // logic.
            _serviceListener?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Disposes any previous listener before creating and starting a new one, so this method
        /// never leaves two of its listeners running.
        /// </summary>
        public void RestartServiceListener()
        {
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.Start();
        }

        public void RunUntilExit()
        {
            RunLogic();
        }

        public void Run()
        {
            StartBusinessLogic();
            RestartServiceListener();
        }

        private void RunLogic()
        {
            StartBusinessLogic();
            RestartServiceListener();

            WaitForBusinessLogicThread();

            // Stop service listener, since business logic could still talk to it
            _serviceListener?.Dispose();
        }
    }
}
