/*
 * Drives TunDriverLogic against LineServer, which plays the driver's end of the tun channel over
 * loopback. A background thread calls Process every 20 ms, as the logic loop does, and queues
 * every exception in _thrown. The constructor waits for the logic to connect and reads its two
 * opening lines, so each test starts right after that handshake, with the driver's hello not yet
 * sent. Tests write driver lines with Send, read what the logic sends with Read, and poll shared
 * state with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Service;
using Xunit;

namespace Shared.Tests.Tunnel
{
    /// <summary>
    /// Against an in-test driver end, ticked on a thread like the logic loop.
    /// </summary>
    public sealed class TunDriverLogicTests : IDisposable
    {
        private readonly LineServer _driver = new LineServer();
        private readonly SiteStatusProvider _sites = Fakes.SiteStatusProvider(Fake<ICertificateProvider>.New(), Fake<ITokenProvider>.New());
        private readonly TunDriverLogic _logic;
        private readonly ConcurrentQueue<Exception> _thrown = new ConcurrentQueue<Exception>();
        /// <summary>
        /// volatile so the ticking thread sees a stop set by the test thread.
        /// </summary>
        private volatile bool _stop;

        public TunDriverLogicTests()
        {
            // The logic connects to the LineServer's port, which the system picked because the
            // listener bound port 0.
            _logic = new TunDriverLogicFactory(new TunCommunicationFactory($"127.0.0.1:{_driver.Port}"), new Client.TimeoutSettings()).Create(_sites);
            // The ticking thread starts before Accept, because the logic only connects while
            // Process runs.
            new Thread(Tick) { IsBackground = true }.Start();
            _driver.Accept();
            // The first line must be exactly this channel announcement; the second must carry
            // apiVersion 1.
            Assert.Equal("{\"channel\":\"tun\",\"url\":null,\"version\":1}", _driver.Read().ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(1, (int)_driver.Read()["apiVersion"]);
        }

        private void Tick()
        {
            for (; !_stop; Thread.Sleep(20))
            {
                try
                {
                    _logic.Process(Time.GetTimeInSecondsSinceStart());
                }
                catch (Exception e)
                {
                    // Exceptions are kept rather than ending the loop, so ticking goes on and
                    // tests can assert on them.
                    _thrown.Enqueue(e);
                }
            }
        }

        public void Dispose()
        {
            // The stop flag is set before the logic and the server are disposed.
            _stop = true;
            _logic.Dispose();
            _driver.Dispose();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms and fails the test with "Timed out." after 10 seconds.
            for (var end = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < end, "Timed out.");
            }
        }

        [Fact]
        public void PendingWorkIsSentAfterHelloAndDriverStateIsRead()
        {
            // The config and the disconnected gateway are queued before hello. They are expected
            // to go out after it, in the order config, gateways, reinitialize.
            _sites.SiteConfig = new SiteConfig(new List<Site> { new Site("a", null, null, null, false, null, null, null) });
            _sites.AddDisconnectedSites(new DisconnectedGateway("a", "g1"));
            _logic.ReinitializeConnections();
            _driver.Send("{\"type\":\"hello\",\"apiVersion\":1}");
            Assert.Equal("a", (string)_driver.Read()["config"]["sites"][0]["name"]);
            Assert.Equal("g1", (string)_driver.Read()["gateways"][0]["gw-id"]);
            Assert.Equal("reinitialize", (string)_driver.Read()["type"]);

            var settingsSeen = 0;
            _logic.OnTunDriverSettingsChanged += settings => settingsSeen++;
            // The driver's status and settings lines are expected to update the site statuses,
            // raise the settings event once, and expose the routes.
            _driver.Send("{\"type\":\"status\",\"sites\":{\"a\":{\"siteState\":\"Up\",\"gatewayId\":\"g1\"}}}");
            _driver.Send("{\"type\":\"settings\",\"settings\":{\"connected\":true,\"routes\":[\"10.0.0.0/8\"]}}");
            WaitFor(() => settingsSeen == 1 && _logic.TunSettings.Routes[0] == "10.0.0.0/8");
            Assert.Equal(SiteState.Up, _sites.Sites.Statuses["a"].SiteState);

            // Ticking stops before Dispose, so the next line read is the logout.
            _stop = true;
            _logic.Dispose();
            Assert.Equal("logout", (string)_driver.Read()["type"]);
        }

        [Theory]
        [InlineData("{\"type\":\"hello\",\"apiVersion\":2}", typeof(ApiVersionIncompatibleException))]
        [InlineData("{\"type\":\"error\",\"message\":\"broken\",\"fatal\":true}", typeof(TunDriverMalfunctionException))]
        public void VersionMismatchOrFatalErrorLeavesProcess(string line, Type expected)
        {
            // A non-fatal error comes first. Single then shows that it raised nothing and that
            // only the second line threw.
            _driver.Send("{\"type\":\"error\",\"message\":\"minor\",\"fatal\":false}");
            _driver.Send(line);
            WaitFor(() => !_thrown.IsEmpty);
            Assert.IsType(expected, Assert.Single(_thrown));
        }

        [Fact]
        public void LostLinkDisconnectsEverySiteAndReconnects()
        {
            _driver.Send("{\"type\":\"hello\",\"apiVersion\":1}");
            _driver.Send("{\"type\":\"status\",\"sites\":{\"a\":{\"siteState\":\"Up\"}}}");
            _driver.Send("{\"type\":\"settings\",\"settings\":{\"connected\":true}}");
            WaitFor(() => _logic.TunSettings.Connected);
            // Dropping the link is expected to clear Connected and mark site a Disconnected. The
            // logic should then reconnect and announce the tun channel again.
            _driver.Drop();
            WaitFor(() => !_logic.TunSettings.Connected && _sites.Sites.Statuses["a"].SiteState == SiteState.Disconnected);
            _driver.Accept();
            Assert.Equal("tun", (string)_driver.Read()["channel"]);
        }
    }
}
