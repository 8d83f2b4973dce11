// Stand-in for the native TLS shim the client core calls. Logging, RSA key generation, PKCS#12
// bundling and zlib packing are done for real with .NET. The gateway connection is TLS over TCP
// (SslStream; .NET has no DTLS, and SPA knocks are not sent): the client certificate comes from the
// PKCS#12, the gateway's certificate must chain to the given CA and match the host name.
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Openssl
{
    public static class OpenSslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            WARN,
            DEBUG
        }

        private const byte ZlibCompression = 2;

        private static LogCallback _logCallback;

        public static void set_log_callback(LogCallback callback, ShimLogLevel level)
        {
            _logCallback = callback;
        }

        public static void shim_log_device(string message)
        {
            _logCallback?.Invoke(message);
        }

        /// <summary>
        /// A new RSA key pair as "private PEM,public PEM".
        /// </summary>
        public static string shim_rsa_keygen(int bits)
        {
            using var rsa = RSA.Create(bits);
            return rsa.ExportPkcs8PrivateKeyPem() + "," + rsa.ExportSubjectPublicKeyInfoPem();
        }

        /// <summary>
        /// The signed certificate and its private key (both PEM) as a base64 PKCS#12 bundle.
        /// </summary>
        public static string shim_pkcs12_create(string signedClientCertificate, string privateKey)
        {
            using var certificate = X509Certificate2.CreateFromPem(signedClientCertificate, privateKey);
            return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
        }

        private sealed class Tunnel
        {
            public TcpClient Tcp;
            public SslStream Ssl;
            public int ProtocolVersion;
            public readonly object WriteLock = new object();
        }

        /// <summary>
        /// Opens TLS over TCP to ip:port (SNI and name check against host, or ip when host is
        /// empty). Returns a context handle, or IntPtr.Zero with error set.
        /// </summary>
        public static IntPtr shim_connect(string host, string ip, int port, int timeout, bool isUdp, bool isDtls, string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            error = default;
            X509Certificate2 caCertificate;
            X509Certificate2 clientCertificate;
            try
            {
                caCertificate = X509Certificate2.CreateFromPem(ca);
            }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException)
            {
                error.error_code = SslErrorCode.CA_CERTIFICATE_MISSING;
                return IntPtr.Zero;
            }
            try
            {
                clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12 ?? ""), null);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                error.error_code = SslErrorCode.BAD_CERTIFICATE;
                return IntPtr.Zero;
            }
            if (clientCertificate.NotAfter < DateTime.Now)
            {
                error.error_code = SslErrorCode.CERTIFICATE_EXPIRED;
                return IntPtr.Zero;
            }

            var tcp = new TcpClient();
            var serverRejected = false;
            var failure = SslErrorCode.CONNECT_FAILED;
            try
            {
                if (!tcp.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(timeout)))
                {
                    throw new IOException("connect timed out");
                }
                tcp.ReceiveTimeout = tcp.SendTimeout = timeout * 1000;
                failure = SslErrorCode.BAD_CERTIFICATE;
                var ssl = new SslStream(tcp.GetStream(), false);
                var policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
                policy.CustomTrustStore.Add(caCertificate);
                ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
                {
                    TargetHost = string.IsNullOrEmpty(host) ? ip : host,
                    ClientCertificates = new X509CertificateCollection { clientCertificate },
                    CertificateChainPolicy = policy,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => !(serverRejected = errors != SslPolicyErrors.None)
                });
                // The gateway's first byte is its protocol version. A gateway that refuses the client
                // certificate closes the connection instead (it checks after the handshake).
                var version = ssl.ReadByte();
                if (version < 0)
                {
                    throw new IOException("the gateway closed the connection");
                }
                tcp.ReceiveTimeout = tcp.SendTimeout = 0;
                return GCHandle.ToIntPtr(GCHandle.Alloc(new Tunnel { Tcp = tcp, Ssl = ssl, ProtocolVersion = version }));
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is AggregateException || e is ArgumentException || e is AuthenticationException)
            {
                shim_log_device($"connection to {ip}:{port} failed: {e.Message}");
                tcp.Dispose();
                error.error_code = serverRejected ? SslErrorCode.CA_CERTIFICATE_MISSING : failure;
                return IntPtr.Zero;
            }
        }

        private static Tunnel Find(IntPtr context)
        {
            return context == IntPtr.Zero ? null : GCHandle.FromIntPtr(context).Target as Tunnel;
        }

        public static int shim_get_protocol_version(IntPtr context)
        {
            return Find(context)?.ProtocolVersion ?? 0;
        }

        public static void shim_disconnect(IntPtr context)
        {
            var tunnel = Find(context);
            if (tunnel == null)
            {
                return;
            }
            GCHandle.FromIntPtr(context).Free();
            tunnel.Ssl.Dispose();
            tunnel.Tcp.Dispose();
        }

        /// <summary>
        /// Writes one packet; -1 for no or a closed context. Concurrent writers take turns.
        /// </summary>
        public static int shim_write(IntPtr context, byte[] data, int length, int flags)
        {
            var tunnel = Find(context);
            if (tunnel == null)
            {
                return -1;
            }
            try
            {
                lock (tunnel.WriteLock)
                {
                    tunnel.Ssl.Write(data, 0, length);
                }
                return length;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the next control packet (4-byte header, bytes 2..3 the big-endian payload length)
        /// into buffer and returns its whole length; -1 when the tunnel is closed or the packet
        /// does not fit.
        /// </summary>
        public static int shim_read(IntPtr context, byte[] buffer, int length)
        {
            var tunnel = Find(context);
            try
            {
                if (tunnel == null || length < 4)
                {
                    return -1;
                }
                tunnel.Ssl.ReadExactly(buffer, 0, 4);
                var total = 4 + (buffer[2] << 8 | buffer[3]);
                if (total > length)
                {
                    return -1;
                }
                tunnel.Ssl.ReadExactly(buffer, 4, total - 4);
                return total;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Inflates zlib data into destination. Returns the length, or -1 for an unknown
        /// compression, broken data or output that does not fit.
        /// </summary>
        public static int shim_unpack(byte compression, byte[] source, int sourceOffset, int sourceLength, byte[] destination, int destinationLength)
        {
            if (compression != ZlibCompression)
            {
                return -1;
            }

            try
            {
                using var zlib = new ZLibStream(new MemoryStream(source, sourceOffset, sourceLength), CompressionMode.Decompress);
                var total = 0;
                int read;
                while ((read = zlib.Read(destination, total, destinationLength - total)) > 0)
                {
                    total += read;
                    if (total == destinationLength && zlib.ReadByte() != -1)
                    {
                        return -1;
                    }
                }

                return total;
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Deflates source into destination at destinationOffset. Returns the length, or 0 when
        /// the packed data would not fit in destinationLength bytes.
        /// </summary>
        public static int shim_pack(byte compression, byte[] source, int sourceLength, byte[] destination, int destinationOffset, int destinationLength)
        {
            if (compression != ZlibCompression)
            {
                return 0;
            }

            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                zlib.Write(source, 0, sourceLength);
            }

            if (packed.Length > destinationLength)
            {
                return 0;
            }

            Buffer.BlockCopy(packed.GetBuffer(), 0, destination, destinationOffset, (int)packed.Length);
            return (int)packed.Length;
        }
    }
}
