/*
 * Runs a VpnProxySite against a Gateway process started through StubProcess on a free local port,
 * with a CA and a client PKCS#12 made in a temporary folder. Connect opens the tunnel, Pump feeds
 * control packets from it back into the site on a background thread, and SendTo carries JSON-RPC
 * out, with results read from a RecordingTun. Covered are login, route updates, fragmented echo
 * both ways, and replay of the cached login after the gateway restarts with other routes and zlib.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Tests.Controller;
using Shared.Tests.Support;
using Shared.Vpn;
using Xunit;
using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

namespace Shared.Tests.Proxy
{
    public class VpnProxySiteTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, which Dispose deletes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// A CA in the controller stand-in's file format, and a client PKCS#12 it signed.
        /// </summary>
        private (string p12, string ca) Certificates()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA so it can sign the client certificate; both
            // certificates are valid from five minutes ago.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            // ca.pem and ca.key go into _dir, which StartGateway passes to the gateway as
            // --ca-dir.
            File.WriteAllText(Path.Combine(_dir, "ca.pem"), ca.ExportCertificatePem());
            File.WriteAllText(Path.Combine(_dir, "ca.key"), caKey.ExportPkcs8PrivateKeyPem());

            // The generator's output is split at the comma: the second part is PEM the RSA object
            // imports, and the first goes with the certificate into the PKCS#12.
            var keys = OpenSslWrapper.shim_rsa_keygen(2048).Split(',');
            using var clientKey = RSA.Create();
            clientKey.ImportFromPem(keys[1]);
            var request = new CertificateRequest("CN=alice", clientKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var client = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1), new byte[] { 1, 2, 3 });
            return (OpenSslWrapper.shim_pkcs12_create(client.ExportCertificatePem(), keys[0]), ca.ExportCertificatePem());
        }


        private static StubProcess StartGateway(int port, string dir, params string[] more)
        {
            // Blocks until the gateway prints "listening on", so Connect is not tried before it
            // can accept.
            var gateway = new StubProcess("Gateway", new[] { "--port", port.ToString(), "--ca-dir", dir, "--site", "s1" }.Concat(more).ToArray());
            gateway.WaitForLine("listening on");
            return gateway;
        }

        /// <summary>
        /// The driver's packet loop: control packets from the tunnel into the site.
        /// </summary>
        private static void Pump(VpnProxySite site)
        {
            // TunnelContext is read once, so Pump must be called again after each Connect; the
            // loop ends when shim_read returns zero or less.
            var context = site.TunnelContext;
            new Thread(() =>
            {
                // 65539 is 4 header bytes plus 65535, the most the two-byte length can declare.
                var buffer = new byte[65539];
                int length;
                while ((length = OpenSslWrapper.shim_read(context, buffer, buffer.Length)) > 0)
                {
                    site.HandleControlPacket(buffer, length, checkHeader: true);
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void ProxiesASiteAcrossAGatewayRestart()
        {
            var (p12, ca) = Certificates();
            // "low" (1) and "live" (5) share the listening port, while "dead" (9) points at a
            // second free port with nothing on it; the expected "Connected live" shows that list
            // order does not decide the choice.
            var live = StubProcess.FreePort();
            var site = new VpnProxySite(new VpnSite
            {
                Name = "s1", Ip4 = "100.64.0.2", EntitlementBasedRouting = true, Routes = new List<string>(), ExcludedRoutes = new List<string>(),
                Gateways = new List<VpnGateway>
                {
                    new VpnGateway(new Gateway("low", $"127.0.0.1:{live}", "tls", 1)),
                    new VpnGateway(new Gateway("dead", $"127.0.0.1:{StubProcess.FreePort()}", "tls", 9)),
                    new VpnGateway(new Gateway("live", $"127.0.0.1:{live}", "tls", 5)),
                }
            });
            var tun = new RecordingTun();
            // Both tokens expire ten minutes from now, which covers the whole test including the
            // replayed logins.
            var exp = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
            var login = new JObject
            {
                ["jsonrpc"] = "2.0", ["method"] = "login", ["id"] = 1,
                ["params"] = new JObject
                {
                    ["claimsToken"] = SignInClient.Jwt(new JObject { ["sub"] = "alice", ["exp"] = exp }.ToString()),
                    ["entitlementToken"] = SignInClient.Jwt(new JObject { ["exp"] = exp, ["site"] = new JObject { ["name"] = "s1" } }.ToString()),
                    ["version"] = 1
                }
            };

            using (var gateway = StartGateway(live, _dir, "--routes", "10.1.0.0/16,10.2.0.0/16"))
            {
                // Connect reports Connected before any login; only after the login do TunnelUp,
                // status Up and the gateway's routes arrive, in that order.
                Assert.True(site.Connect(p12, ca, tun));
                Assert.Equal("Connected live", RecordingTun.Next(tun.Statuses));
                Pump(site);
                Assert.True(site.SendTo(login.ToString()));
                Assert.Contains("TunnelUp", RecordingTun.Next(tun.Messages));
                Assert.Equal("Up live", RecordingTun.Next(tun.Statuses));
                Assert.Equal("add 10.1.0.0/16", RecordingTun.Next(tun.Routes));
                Assert.Equal("add 10.2.0.0/16", RecordingTun.Next(tun.Routes));
                gateway.WaitForLine("PONG ok");

                // Random data keeps the zlib-packed request over 64 KiB, so both ways go in fragments.
                var data = Convert.ToBase64String(RandomNumberGenerator.GetBytes(90000));
                Assert.True(site.SendTo(new JObject { ["jsonrpc"] = "2.0", ["method"] = "echo", ["params"] = new JObject { ["data"] = data }, ["id"] = 2 }.ToString()));
                gateway.WaitForLine("reassembled");
                Assert.Equal(data, (string)JObject.Parse(RecordingTun.Next(tun.Messages))["result"]["data"]);
                gateway.WaitForLine("fragments");
            }

            // Restarted with other routes, zlib: the site replays the cached login by itself.
            using (var gateway = StartGateway(live, _dir, "--routes", "10.2.0.0/16,10.3.0.0/16", "--zlib"))
            {
                site.CloseTunnel();
                Assert.Equal("Down", RecordingTun.Next(tun.Statuses));
                Assert.True(site.Connect(p12, ca, tun));
                Pump(site);
                Assert.Equal("Connected live", RecordingTun.Next(tun.Statuses));
                Assert.Equal("Up live", RecordingTun.Next(tun.Statuses));
                Assert.Equal("remove 10.1.0.0/16", RecordingTun.Next(tun.Routes));
                Assert.Equal("add 10.3.0.0/16", RecordingTun.Next(tun.Routes));

                // A second reconnect with no login in between replays the cache again.
                site.CloseTunnel();
                Assert.Equal("Down", RecordingTun.Next(tun.Statuses));
                Assert.True(site.Connect(p12, ca, tun));
                Pump(site);
                Assert.Equal("Connected live", RecordingTun.Next(tun.Statuses));
                Assert.Equal("Up live", RecordingTun.Next(tun.Statuses));
                site.CloseTunnel();
            }
        }
    }
}
