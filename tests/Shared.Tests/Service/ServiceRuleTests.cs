/*
 * Runs a ServiceListener on a free TCP port with a ServiceUiHandler over a real ActionCenter, then
 * connects configurator clients through ClientLiveConnector and ClientLiveSender. Tests post login
 * steps on the ActionCenter as login handlers would, let the service answer them from
 * configuration a client sends, and read the outcome through GetAppStatus. The constructor starts
 * the listener, and Dispose releases the listener, the handler and the data folder in that order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.SimpleSync;
using Shared.Host;
using Shared.Openssl.Server;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Tests.Support;
using Xunit;

namespace Shared.Tests.Service
{
    /// <summary>
    /// Rules of the service link, through a real ServiceListener and ServiceUiHandler on a real
    /// ActionCenter, with the configurator client classes.
    /// </summary>
    public sealed class ServiceRuleTests : IDisposable
    {
        private readonly int _port = StubProcess.FreePort();
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly ServiceUiHandler _handler;
        private readonly ServiceListener _listener;

        public ServiceRuleTests()
        {
            var configurator = new FileConfiguratorManager(_data, new FileSecureStorage(_data));
            _handler = new ServiceUiHandler(_actionCenter, configurator);
            _listener = new ServiceListener(new TcpServiceServerFactory(_port), new HeadlessConnectionFactory(new ConfigureParser(configurator), _handler));
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Dispose();
            _handler.Dispose();
            Directory.Delete(_data, true);
        }

        private ClientLiveSender Connect(out SimpleSyncConnection connection)
        {
            var tcp = new TcpCommunication("127.0.0.1", _port);
            tcp.Connect();
            // Root-contract updates are ignored, and Start runs on a background thread so it does
            // not block the test.
            connection = ClientLiveConnector.Connect(new ClientLiveRpc { OnRootContractUpdated = _ => { } }, new TextLineStreamToMessageCommunication(tcp), false);
            new Thread(connection.Start) { IsBackground = true }.Start();
            return new ClientLiveSender(connection);
        }

        /// <summary>
        /// Each step fails at once and is re-posted, as the login handlers do.
        /// </summary>
        private ConcurrentQueue<string> PostFailingStep<T>(T step, Func<T, string> answer, string error) where T : IAction
        {
            // Each answer is recorded, then the step gets an error and is posted again, so it
            // stays pending and any further answer becomes a second queue entry.
            var answers = new ConcurrentQueue<string>();
            step.OnUserInput += () =>
            {
                answers.Enqueue(answer(step));
                step.ErrorMessage = new ErrorMessage(error);
                _actionCenter.RequestNewInput(step);
            };
            _actionCenter.RequestNewInput(step);
            return answers;
        }

        [Fact]
        public void PendingStepsAreAnsweredOncePerConfigurationChangeAndOnlyWhenConfigured()
        {
            var urls = PostFailingStep(new ControllerUrlAction(), s => s.ControllerUrlDisplayString, "Controller not reachable");
            var logins = PostFailingStep(new CredentialsLoginAction(), s => $"{s.Username}/{s.Password}", "Wrong password");
            var configurator = Connect(out _);

            // The URL step is answered once, while the credentials step is left alone because no
            // login is configured yet; the step's error becomes the app status error.
            configurator.SetControllerUrl("ctrl.example/abc");
            Assert.Equal(new[] { "ctrl.example/abc" }, urls);
            Assert.Empty(logins);
            Assert.Equal("Controller not reachable", configurator.GetAppStatus().ErrorMessage);

            // Sending credentials answers the login step and also answers the URL step a second
            // time, one answer per configuration change.
            configurator.Login("ann", "pw1", null);
            Assert.Equal(new[] { "ctrl.example/abc", "ctrl.example/abc" }, urls);
            Assert.Equal(new[] { "ann/pw1" }, logins);

            // After 1.5 seconds with no new configuration, the re-posted failing steps have not
            // been answered again.
            Thread.Sleep(1500);
            Assert.Equal(2, urls.Count);
            Assert.Single(logins);
            var status = configurator.GetAppStatus();
            Assert.Equal(2, status.Tasks.Count);
            Assert.False(status.LoggedIn);

            // The second Login call is another configuration change, so the login step is answered
            // again with pw2.
            configurator.Login("ann", "pw2", "");
            Assert.Equal(new[] { "ann/pw1", "ann/pw2" }, logins);
        }

        [Fact]
        public void StepTheServiceCannotAnswerLeavesItsErrorInTheStatusAndExitClosesOnlyThatConnection()
        {
            var first = Connect(out _);
            var second = Connect(out _);
            _actionCenter.RequestNewInput(new TrustCertificateAction());

            LiveAppStatusContract status = null;
            // Polls up to 50 times, first at once and then every 100 ms (about 4.9 seconds at
            // most), until the status carries an error.
            for (var i = 0; i < 50 && string.IsNullOrEmpty(status?.ErrorMessage); i++)
            {
                Thread.Sleep(status == null ? 0 : 100);
                status = first.GetAppStatus();
            }
            Assert.Equal("Identity provider is not supported", status.ErrorMessage);
            Assert.Single(status.Tasks);

            // Exit closes only the first connection: its next call throws IOException while the
            // second still reads the same status.
            Assert.True(first.Exit());
            Assert.Throws<IOException>(() => first.GetAppStatus());
            Assert.Equal("Identity provider is not supported", second.GetAppStatus().ErrorMessage);
        }
    }
}
