// Stand-in for the native TLS shim the client core calls. Logging, RSA key generation, PKCS#12
// bundling and zlib packing are done for real with .NET; the gateway connection calls come with the
// tunnel stand-ins.
using System;
using System.IO;
using System.IO.Compression;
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

        public static void set_log_callback(OpenSslWrapper.LogCallback callback, OpenSslWrapper.ShimLogLevel level)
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

        public static IntPtr shim_connect(string host, string ip, int port, int timeout, bool isUdp, bool isDtls, string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            throw new NotImplementedException();
        }

        public static int shim_get_protocol_version(IntPtr context)
        {
            throw new NotImplementedException();
        }

        public static void shim_disconnect(IntPtr context)
        {
            throw new NotImplementedException();
        }

        public static int shim_write(IntPtr context, byte[] data, int length, int flags)
        {
            throw new NotImplementedException();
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
