/*
 * Runs the start program in service mode and talks to it over a TCP line link with
 * ClientLiveSender, polling its status until a condition holds. One test checks a failed and then
 * a good password sign-in, and that one client's Exit closes only its own link. The other signs in
 * once in service mode, stops the process with SIGTERM and expects headless mode on the same data
 * folder to sign in from what was stored.
 */
using System;
using System.IO;
using System.Threading;
using Shared.Base.Stream;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Openssl.Server;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// Service and headless modes: the start program in service mode configured over its service
    /// link with the configurator example's classes, then in headless mode on the same data folder.
    /// </summary>
    public class ServiceJobTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;

        public ServiceJobTests(StandInController controller)
        {
            _controller = controller;
        }

        [Fact]
        public void ConfiguredServiceSignsInByItselfAndExitClosesOnlyThatConnection()
        {
            using var core = new CoreProcess("service");
            var first = Connect(core.Port);
            first.SetControllerUrl(_controller.UrlConfig);
            // A wrong password must come back as an error message that names the password.
            first.Login("alice", "wrong", null);
            Assert.Contains("password", WaitFor(first, s => !string.IsNullOrEmpty(s.ErrorMessage)).ErrorMessage);

            // This link is opened before the first one exits, so the process must go on serving it
            // afterwards.
            var second = Connect(core.Port);
            Assert.True(first.Exit());
            // Once Exit succeeds the first link is closed, so a further call on it fails with
            // IOException.
            Assert.Throws<IOException>(() => first.GetAppStatus());
            second.Login("alice", "alice-pass", null);
            var status = WaitFor(second, s => s.LoggedIn);
            Assert.Null(status.ErrorMessage);
            second.Exit();
        }

        [Fact]
        public void HeadlessSignsInFromTheStoredServiceConfigurationAndStopsOnSigterm()
        {
            using var core = new CoreProcess("service");
            var configurator = Connect(core.Port);
            configurator.SetControllerUrl(_controller.UrlConfig);
            configurator.Login("alice", "alice-pass", null);
            WaitFor(configurator, s => s.LoggedIn);
            // Stop returns false if the process has not ended 20 s after SIGTERM; the data folder
            // is left in place for the headless run.
            Assert.True(core.Stop());

            // Headless mode does not wait for a port (see CoreProcess.Start), so progress is read
            // from the log lines instead.
            using var headless = new CoreProcess("headless", data: core.Data);
            headless.Process.WaitForLine("Authentication succeeded");
            headless.Process.WaitForLine("Signed in.");
            Assert.True(headless.Stop());
        }

        private static ClientLiveSender Connect(int port)
        {
            var tcp = new TcpCommunication("127.0.0.1", port);
            tcp.Connect();
            var connection = ClientLiveConnector.Connect(new ClientLiveRpc { OnRootContractUpdated = _ => { } }, new TextLineStreamToMessageCommunication(tcp), false);
            // A background thread, so a link that is never closed does not keep the test host
            // running.
            new Thread(connection.Start) { IsBackground = true }.Start();
            return new ClientLiveSender(connection);
        }

        /// <summary>
        /// Long enough for the 4096-bit VPN key of a first sign-in on a busy machine.
        /// </summary>
        private static LiveAppStatusContract WaitFor(ClientLiveSender sender, Func<LiveAppStatusContract, bool> condition)
        {
            // Polls every 200 ms for up to 60 s, so about 300 reads happen before the assertion
            // fails with the last status and error in its message.
            var end = DateTime.UtcNow.AddSeconds(60);
            var status = sender.GetAppStatus();
            while (!condition(status))
            {
                Assert.True(DateTime.UtcNow < end, $"status '{status.Status}', error '{status.ErrorMessage}'");
                Thread.Sleep(200);
                status = sender.GetAppStatus();
            }
            return status;
        }
    }
}
