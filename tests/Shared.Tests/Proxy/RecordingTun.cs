/*
 * Records as plain strings what a VpnProxySite calls on its tun device, in three
 * BlockingCollections that the site's threads can add to while a test takes from them with Next.
 */
using System;
using System.Collections.Concurrent;
using Shared.Openssl;
using Shared.Vpn;
using Xunit;

namespace Shared.Tests.Proxy
{
    /// <summary>
    /// Keeps what a VpnProxySite reports: statuses, JSON-RPC for the client, route changes.
    /// </summary>
    internal sealed class RecordingTun : ProxyTunDevice
    {
        public readonly BlockingCollection<string> Statuses = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Routes = new BlockingCollection<string>();

        /// <summary>
        /// Status and gateway id are joined and trimmed, so a report with no gateway id reads just
        /// "Down".
        /// </summary>
        public override void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode errorCode, int protocolVersion) => Statuses.Add($"{status} {gatewayId}".Trim());

        public override void SendTo(string siteName, string message) => Messages.Add(message);

        public override void AddSiteRoute(long proxySiteId, string route) => Routes.Add("add " + route);

        public override void RemoveSiteRoute(long proxySiteId, string route) => Routes.Add("remove " + route);

        public static string Next(BlockingCollection<string> queue)
        {
            // Waits up to 20 seconds for the next item in arrival order and fails the test if none
            // comes.
            Assert.True(queue.TryTake(out var item, TimeSpan.FromSeconds(20)), "nothing reported");
            return item;
        }
    }
}
