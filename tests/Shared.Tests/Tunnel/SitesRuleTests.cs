/*
 * Tests SitesLogic. The test class serves as the gateway logic factory and records each fake
 * gateway logic it creates, and the fake site status provider has its SiteConfig and Sites values
 * set directly. Sync stores the statuses on the provider and passes the same object to
 * SynchronizeSites at time 1.0. The second test uses a real SiteStatusProvider built by Fakes. It
 * checks how assigning new site statuses affects disconnect events, forced certificate updates and
 * entitlement validity.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;
using SiteStatuses = Shared.Client.Logic.Components.Sites.Types.Sites;

namespace Shared.Tests.Tunnel
{
    public class SitesRuleTests : IGatewayLogicFactory
    {
        private readonly List<Fake<IGatewayLogic>> _created = new List<Fake<IGatewayLogic>>();

        /// <summary>
        /// "unknown" returns null to model a gateway the factory cannot serve. Every other name
        /// adds a fake whose GatewayName reads back as that name.
        /// </summary>
        public IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName)
        {
            if (gatewayName == "unknown")
            {
                return null;
            }
            _created.Add(Fake<IGatewayLogic>.New());
            _created.Last().Values["GatewayName"] = gatewayName;
            return _created.Last().Object;
        }

        private static int CallsOf(Fake<IGatewayLogic> gateway, string name) => gateway.Calls.Count(c => c.Name == name);

        /// <summary>
        /// Builds the status dictionary keyed by site name; a repeated site name makes ToDictionary
        /// throw.
        /// </summary>
        private static SiteStatuses Statuses(params (string Site, SiteState State, string Gateway)[] sites)
        {
            return new SiteStatuses { Statuses = sites.ToDictionary(s => s.Site, s => new SiteStatus { SiteState = s.State, GatewayId = s.Gateway }) };
        }

        [Fact]
        public void OneGatewayLogicPerConnectedSiteAndServicesFromItsLogin()
        {
            var provider = Fake<ISiteStatusProvider>.New();
            provider.Values["SiteConfig"] = new SiteConfig(new[] { "a", "b" }.Select(n => new Site(n, null, null, null, false, null, null, null)).ToList());
            var logic = new SitesLogic(provider.Object, this);
            // The assignment expression stores the statuses on the provider and yields the same
            // object for the call.
            void Sync(SiteStatuses sites) => logic.SynchronizeSites((SiteStatuses)(provider.Values["Sites"] = sites), 1.0);

            // Only site a is connected, b is disconnected, and c is up on a gateway the factory
            // refuses. The test expects exactly one gateway logic, processed once, and Working
            // status.
            Sync(Statuses(("a", SiteState.Connected, "g1"), ("b", SiteState.Disconnected, "g1"), ("c", SiteState.Up, "unknown")));
            var first = Assert.Single(_created);
            Assert.Equal(1, CallsOf(first, "Process"));
            Assert.Equal(LogicStatus.Working, logic.Status);

            Sync(Statuses(("a", SiteState.Up, "g1"), ("b", SiteState.Disconnected, null)));
            // Once a is only Up, no service is reported as connected, even though a keeps its
            // gateway logic.
            Assert.DoesNotContain(logic.GetServices(true), s => s.Connected);
            // The overall status is expected to follow the gateway logic once that reports Idle.
            first.Values["Status"] = LogicStatus.Idle;
            Assert.Equal(LogicStatus.Idle, logic.Status);
            // Services follow the SiteConfig order and show their connected gateway, which is
            // empty for b.
            Assert.Equal(new[] { "a:g1", "b:" }, logic.GetServices(true).Select(s => $"{s.Name}:{s.ConnectedGateway}"));
            Assert.DoesNotContain(logic.GetServices(false), s => s.Connected);

            // When a moves to g2, the logic for g1 is disposed and a second one is created.
            // Clearing all statuses then disposes that one, so each is disposed once.
            Sync(Statuses(("a", SiteState.Up, "g2")));
            Assert.Equal(1, CallsOf(first, "Dispose"));
            Sync(Statuses());
            Assert.Equal(new[] { 1, 1 }, _created.Select(g => CallsOf(g, "Dispose")));
        }

        [Theory]
        [InlineData(TunDriverError.BadCertificate, CertificationForceUpdate.VpnCert, null)]
        [InlineData(TunDriverError.CaCertificateMissing, CertificationForceUpdate.NextCaCert, null)]
        [InlineData(TunDriverError.DisableTunDriver, null, TokenValidity.Expiring)]
        public void SiteStatusesReactOnErrorsAndDisconnects(TunDriverError error, CertificationForceUpdate? forced, TokenValidity? entitlements)
        {
            var certificates = Fake<ICertificateProvider>.New();
            var tokens = Fake<ITokenProvider>.New();
            var provider = Fakes.SiteStatusProvider(certificates, tokens);
            var disconnected = new List<string>();
            provider.OnVpndDisconnected += disconnected.Add;
            // The first assignment has both sites up. The second takes a down with the error code,
            // so only a raises the disconnect event.
            provider.Sites = Statuses(("a", SiteState.Up, "g"), ("b", SiteState.Up, "g"));
            var next = Statuses(("a", SiteState.Disconnected, null), ("b", SiteState.Up, "g"));
            next.Statuses["a"].ErrorCode = (int)error;
            provider.Sites = next;

            Assert.Equal(new[] { "a" }, disconnected);
            // GetValueOrDefault yields null for a property that was never set, which matches the
            // null expectations in the data rows.
            Assert.Equal(forced, (CertificationForceUpdate?)certificates.Values.GetValueOrDefault("CertificationForceUpdate"));
            Assert.Equal(entitlements, (TokenValidity?)tokens.Values.GetValueOrDefault("EntitlementTokensValidity"));
        }
    }
}
