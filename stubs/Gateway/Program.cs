// Stand-in for a gateway: the TLS endpoint a site's tunnel (VpnProxySite through the shim) connects to.
// Issues its own server certificate (127.0.0.1, localhost) from the controller stand-in's CA
// (DIR/ca.pem, DIR/ca.key as PKCS#8 PEM) and requires a client certificate chaining to that CA.
// Speaks the control packets [250, subtype, len_hi, len_lo, payload]; see GatewaySession.
// Args: --port N --ca-dir DIR --site NAME [--routes CIDR,CIDR] [--zlib]
//       [--remedy otp|reason|message|password] [--claim NAME] [--api-version N]
// Prints "listening on 127.0.0.1:N", then one line per event. Each line on standard input is a
// command sent to every logged-in client as a gateway request: token-renewal,
// token-revocation SECONDS, session-removed REASON (see GatewaySession.Command).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Stubs.Gateway
{
    public static class Program
    {
        internal static string Site;
        internal static string[] Routes;
        internal static bool Zlib;
        internal static string Remedy;
        internal static string Claim;
        internal static int? ApiVersion;
        internal static X509Certificate2 Ca;
        internal static X509Certificate2 Certificate;
        internal static readonly ConcurrentDictionary<GatewaySession, bool> Sessions = new();

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                options[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
            }
            if (!options.TryGetValue("port", out var port) || !options.TryGetValue("ca-dir", out var dir) || !options.TryGetValue("site", out Site))
            {
                Console.Error.WriteLine("usage: --port N --ca-dir DIR --site NAME [options at the top of Program.cs]");
                return 2;
            }
            Routes = options.TryGetValue("routes", out var routes) ? routes.Split(',', StringSplitOptions.RemoveEmptyEntries) : null;
            Zlib = options.ContainsKey("zlib");
            Remedy = options.GetValueOrDefault("remedy");
            Claim = options.GetValueOrDefault("claim") ?? "gateway." + Site;
            ApiVersion = options.TryGetValue("api-version", out var version) ? int.Parse(version) : null;
            Ca = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "ca.pem"), Path.Combine(dir, "ca.key"));
            Certificate = Issue(Ca);

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            new Thread(ReadCommands) { IsBackground = true }.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new GatewaySession().Run(client)) { IsBackground = true }.Start();
            }
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (var session in Sessions.Keys)
                {
                    try
                    {
                        session.Command(line);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        Console.WriteLine($"command not sent: {e.Message}");
                    }
                }
            }
        }

        private static X509Certificate2 Issue(X509Certificate2 ca)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN=gateway {Site}", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var rsa = ca.GetRSAPrivateKey();
            var signer = rsa != null ? X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1) : X509SignatureGenerator.CreateForECDsa(ca.GetECDsaPrivateKey());
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7f;
            using var certificate = request.Create(ca.SubjectName, signer, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7), serial);
            using var withKey = certificate.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }
    }
}
