/*
 * Base host that owns one BusinessLogic built by a LogicFactory and the long-running thread that
 * executes it. StartBusinessLogic routes the OpenSSL wrapper's shim log into Log, then runs
 * BusinessLogic.Start on that thread and disposes the logic when Start returns.
 * ShutdownBusinessLogic asks the logic to stop. WaitForBusinessLogicThread joins the thread and
 * needs StartBusinessLogic to have run first, because the thread handle is set only there.
 */
using System;
using System.Threading;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.OsInfo;
using Shared.Utility.Thread;
using ThreadState = System.Threading.ThreadState;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        private BusinessLogic _businessLogic;
        private LongThreadHandle _businessLogicThread;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true) :
            this(logicFactory.CreateBusinessLogic(waitForReady))
        {
        }

        private ApplicationContext(BusinessLogic businessLogic)
        {
            _businessLogic = businessLogic;
        }

        public virtual void Dispose()
        {
            // This is important, since it might be called from Dispose in services
            if (_businessLogic == null)
            {
                return;
            }

            // Shutdown comes before Dispose, and nulling the field makes later calls hit the early
            // return.
            _businessLogic?.Shutdown();
            _businessLogic?.Dispose();
            _businessLogic = null;
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected void StartBusinessLogic()
        {
            Log.Info($"Running as user '{Environment.UserName}'.");
            SetShimLogging();
            _businessLogicThread = LongThread.Run(() =>
                {
                    _businessLogic.Start();
                    // The null check covers the case where Dispose cleared the field while Start
                    // was running.
                    _businessLogic?.Dispose();
                    Log.Debug("BusinessLogic Thread ended");
                },
                "Business Logic");
        }

        /// <summary>
        /// Kept in a static field so the delegate handed to set_log_callback stays referenced for
        /// the life of the process.
        /// </summary>
        private static readonly OpenSslWrapper.LogCallback LogCallback = LogFunction;

        private static void SetShimLogging()
        {
            // Levels ordered below Debug in LogLevel get WARN shim output; Debug and above get
            // DEBUG.
            var shimLoggingLevel =
                Log.Level < LogLevel.Debug ? OpenSslWrapper.ShimLogLevel.WARN : OpenSslWrapper.ShimLogLevel.DEBUG;
            OpenSslWrapper.set_log_callback(LogCallback, shimLoggingLevel);
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: '{text}'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            _businessLogicThread.Wait();
            Log.Debug("Logic thread ended");
        }
    }
}
