// Stand-in for the tunnel driver: one site's tunnel to its gateways (see Program.cs).
using System;
using System.Threading;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Vpn;

namespace Stubs.TunDriver
{
    /// <summary>
    /// Keeps one site's tunnel: connects (gateways by weight, retried with backoff), feeds the
    /// control packets read from the tunnel to the site, and reconnects when the tunnel closes.
    /// </summary>
    internal sealed class SiteTunnel
    {
        public readonly VpnProxySite Proxy;
        public readonly string Key;
        private readonly string _p12;
        private readonly string _ca;
        private readonly ProxyTunDevice _tun;
        private volatile bool _stopped;

        public SiteTunnel(VpnProxySite proxy, string key, string p12, string ca, ProxyTunDevice tun)
        {
            (Proxy, Key, _p12, _ca, _tun) = (proxy, key, p12, ca, tun);
            new Thread(Run) { IsBackground = true, Name = "site " + proxy.Name }.Start();
        }

        private void Run()
        {
            var buffer = new byte[65539];
            var delay = 500;
            while (!_stopped)
            {
                if (!Proxy.Connect(_p12, _ca, _tun))
                {
                    Thread.Sleep(delay);
                    delay = Math.Min(2 * delay, 8000);
                    continue;
                }
                delay = 500;
                var context = Proxy.TunnelContext;
                if (_stopped)
                {
                    Proxy.CloseTunnel(false);
                    break;
                }
                int length;
                while ((length = OpenSslWrapper.shim_read(context, buffer, buffer.Length)) > 0)
                {
                    Proxy.HandleControlPacket(buffer, length, checkHeader: true);
                }
                // Closed by the gateway (not by Reinitialize or Stop): report the site down.
                if (!_stopped && Proxy.TunnelContext == context)
                {
                    Proxy.CloseTunnel();
                }
            }
        }

        /// <summary>
        /// Closes the tunnel; the loop reconnects and the site replays its cached tokens.
        /// </summary>
        public void Reinitialize() => Proxy.CloseTunnel(false);

        public void Stop()
        {
            _stopped = true;
            Proxy.Logout();
            Proxy.CloseTunnel(false);
        }
    }
}
