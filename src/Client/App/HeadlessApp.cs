/*
 * Headless host whose business logic is built without waiting for readiness. Run starts the
 * overridable InstallClientAsync on a separate thread, then starts the business logic and returns.
 * RunUntilExit starts only the business logic and blocks until its thread ends.
 */
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Service.Interfaces;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
    public class HeadlessApp : ApplicationContext
    {
        protected HeadlessApp(AppConfiguration appConfiguration, ITextCommunicationFactory tunCommunicationFactory)
            : base(new LogicFactory(appConfiguration, tunCommunicationFactory), false)
        {
        }

        protected HeadlessApp(LogicFactory logicFactory) : base(logicFactory, false)
        {
        }

        public void Run()
        {
            LongThread.Run(InstallClientAsync, "headless app async install");
            StartBusinessLogic();
        }

        public void RunUntilExit()
        {
            StartBusinessLogic();
            WaitForBusinessLogicThread();
        }

        protected virtual void InstallClientAsync()
        {
        }
    }
}
