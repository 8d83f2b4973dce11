using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Host
{
    /// <summary>
    /// Secure storage as secure.json in the data folder, readable by its owner only. Certificates
    /// for sign-in are the PKCS#12 files (no password) in the folder's certificates/ folder.
    /// </summary>
    public class FileSecureStorage : ISecureStorage
    {
        public class Values
        {
            public Credentials Credentials;
            public Dictionary<string, string> OnBoardingCookies = new Dictionary<string, string>();
            public Dictionary<string, string> CaCertificates = new Dictionary<string, string>();
            public Dictionary<string, string> NextCaCertificates = new Dictionary<string, string>();
            public Dictionary<string, string> ClientCertificates = new Dictionary<string, string>();
            public string SpaConfig;
        }

        private readonly object _lock = new object();
        private readonly JsonFile<Values> _file;
        private readonly string _certificateFolder;

        public FileSecureStorage(string dataFolder)
        {
            _file = new JsonFile<Values>(Path.Combine(dataFolder, "secure.json"), true);
            _certificateFolder = Path.Combine(dataFolder, "certificates");
        }

        private T Get<T>(System.Func<Values, T> get)
        {
            lock (_lock)
            {
                return get(_file.Value);
            }
        }

        private void Set(System.Action<Values> set)
        {
            lock (_lock)
            {
                set(_file.Value);
                _file.Save();
            }
        }

        private static string Find(Dictionary<string, string> values, string key)
        {
            return key != null && values.TryGetValue(key, out var value) ? value : null;
        }

        public bool Available() => true;

        public void StoreCredentials(Credentials credentials) => Set(v => v.Credentials = credentials);

        public Credentials FetchCredentials() => Get(v => v.Credentials);

        public void RemoveCredentials() => Set(v => v.Credentials = null);

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            if (!Directory.Exists(_certificateFolder))
            {
                return new List<SecureCertificate>();
            }

            return Directory.GetFiles(_certificateFolder, "*.p12").OrderBy(f => f)
                .Select(f => new SecureCertificate
                {
                    Id = f,
                    Name = Path.GetFileNameWithoutExtension(f),
                    Pkcs12 = System.Convert.ToBase64String(File.ReadAllBytes(f))
                })
                .ToList();
        }

        public void StoreOnBoardingCookie(string key, string value) => Set(v => v.OnBoardingCookies[key] = value);

        public string FetchOnBoardingCookie(string key) => Get(v => Find(v.OnBoardingCookies, key));

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Set(v => v.CaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchCaCertificate(string hostname) => Get(v => Find(v.CaCertificates, hostname));

        public void RemoveCaCertificate(string hostname) => Set(v => v.CaCertificates.Remove(hostname));

        /// <summary>
        /// True when the certificate is one of the stored CA certificates.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate) => Get(v => v.CaCertificates.ContainsValue(base64EncodedCertificate));

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Set(v => v.NextCaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchNextCaCertificate(string hostname) => Get(v => Find(v.NextCaCertificates, hostname));

        /// <summary>
        /// The next CA becomes the host's CA, and on-boarding cookies kept under the old CA's
        /// prefix move to the new one.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            Set(v =>
            {
                foreach (var key in v.OnBoardingCookies.Keys.Where(k => k.StartsWith(previousOnBoardingPrefix)).ToList())
                {
                    v.OnBoardingCookies[nextOnBoardingPrefix + key.Substring(previousOnBoardingPrefix.Length)] = v.OnBoardingCookies[key];
                    v.OnBoardingCookies.Remove(key);
                }

                if (v.NextCaCertificates.Remove(hostname, out var next))
                {
                    v.CaCertificates[hostname] = next;
                }
            });
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Set(v => v.ClientCertificates[distinguishedName] = base64EncodedPkcs12);

        public string FetchClientCertificate(string distinguishedName) => Get(v => Find(v.ClientCertificates, distinguishedName));

        public void RemoveClientCertificate(string distinguishedName) => Set(v => v.ClientCertificates.Remove(distinguishedName));

        public string GetSpaConfig() => Get(v => v.SpaConfig);

        public void StoreSpaConfig(string urlConfigString) => Set(v => v.SpaConfig = urlConfigString);

        public void ClearSpaConfig() => Set(v => v.SpaConfig = null);

        public void Wipe()
        {
            lock (_lock)
            {
                _file.Wipe();
            }
        }
    }
}
