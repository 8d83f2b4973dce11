/*
 * Keeps credentials, on-boarding cookies, CA certificates by host, the next CA per host, client
 * certificates by distinguished name and a SPA configuration string in one private JsonFile. Every
 * store or remove rewrites that whole file, while reads come from memory. Authentication
 * certificates are not part of the file: they are read straight from the certificate folder on
 * each call. All access to the JSON values goes through the JsonFile lock, so
 * MigrateNextCaCertificate moves the cookies and the CA in one locked step and one write.
 */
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
        /// <summary>
        /// The JSON shape of secure.json. The dictionaries start empty, so a fresh value with no
        /// file yet can be indexed and searched without null checks.
        /// </summary>
        public class Values
        {
            public Credentials Credentials;
            public Dictionary<string, string> OnBoardingCookies = new Dictionary<string, string>();
            public Dictionary<string, string> CaCertificates = new Dictionary<string, string>();
            public Dictionary<string, string> NextCaCertificates = new Dictionary<string, string>();
            public Dictionary<string, string> ClientCertificates = new Dictionary<string, string>();
            public string SpaConfig;
        }

        private readonly JsonFile<Values> _file;
        private readonly string _certificateFolder;

        public FileSecureStorage(string dataFolder)
        {
            _file = new JsonFile<Values>(Path.Combine(dataFolder, "secure.json"), true);
            _certificateFolder = Path.Combine(dataFolder, "certificates");
        }

        /// <summary>
        /// Returns null both for a missing entry and for a null key, which Dictionary.TryGetValue
        /// would otherwise reject with ArgumentNullException.
        /// </summary>
        private static string Find(Dictionary<string, string> values, string key)
        {
            return key != null && values.TryGetValue(key, out var value) ? value : null;
        }

        public bool Available() => true;

        public void StoreCredentials(Credentials credentials) => _file.Update(v => v.Credentials = credentials);

        public Credentials FetchCredentials() => _file.Read(v => v.Credentials);

        public void RemoveCredentials() => _file.Update(v => v.Credentials = null);

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            // A missing folder means no certificates rather than an error.
            if (!Directory.Exists(_certificateFolder))
            {
                return new List<SecureCertificate>();
            }

            // Files are sorted by path, so callers see the same order each time. Id is the path as
            // GetFiles returns it, and Pkcs12 is the file's bytes in base64, read again on every
            // call.
            return Directory.GetFiles(_certificateFolder, "*.p12").OrderBy(f => f)
                .Select(f => new SecureCertificate
                {
                    Id = f,
                    Name = Path.GetFileNameWithoutExtension(f),
                    Pkcs12 = System.Convert.ToBase64String(File.ReadAllBytes(f))
                })
                .ToList();
        }

        public void StoreOnBoardingCookie(string key, string value) => _file.Update(v => v.OnBoardingCookies[key] = value);

        public string FetchOnBoardingCookie(string key) => _file.Read(v => Find(v.OnBoardingCookies, key));

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => _file.Update(v => v.CaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchCaCertificate(string hostname) => _file.Read(v => Find(v.CaCertificates, hostname));

        /// <summary>
        /// Removing a host that is not stored still rewrites the file.
        /// </summary>
        public void RemoveCaCertificate(string hostname) => _file.Update(v => v.CaCertificates.Remove(hostname));

        /// <summary>
        /// True when the certificate is one of the stored CA certificates.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate) => _file.Read(v => v.CaCertificates.ContainsValue(base64EncodedCertificate));

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => _file.Update(v => v.NextCaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchNextCaCertificate(string hostname) => _file.Read(v => Find(v.NextCaCertificates, hostname));

        /// <summary>
        /// The next CA becomes the host's CA, and on-boarding cookies kept under the old CA's
        /// prefix move to the new one.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            _file.Update(v =>
            {
                // The keys are copied with ToList because the loop changes the dictionary, and
                // changing it while enumerating Keys would throw. For example, with prefixes "a:"
                // and "b:", the cookie "a:x" becomes "b:x", overwriting any cookie already stored
                // under that key.
                foreach (var key in v.OnBoardingCookies.Keys.Where(k => k.StartsWith(previousOnBoardingPrefix)).ToList())
                {
                    v.OnBoardingCookies[nextOnBoardingPrefix + key.Substring(previousOnBoardingPrefix.Length)] = v.OnBoardingCookies[key];
                    v.OnBoardingCookies.Remove(key);
                }

                // Without a pending next CA the host keeps its current CA, but the cookies above
                // have still moved.
                if (v.NextCaCertificates.Remove(hostname, out var next))
                {
                    v.CaCertificates[hostname] = next;
                }
            });
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => _file.Update(v => v.ClientCertificates[distinguishedName] = base64EncodedPkcs12);

        public string FetchClientCertificate(string distinguishedName) => _file.Read(v => Find(v.ClientCertificates, distinguishedName));

        public void RemoveClientCertificate(string distinguishedName) => _file.Update(v => v.ClientCertificates.Remove(distinguishedName));

        public string GetSpaConfig() => _file.Read(v => v.SpaConfig);

        public void StoreSpaConfig(string urlConfigString) => _file.Update(v => v.SpaConfig = urlConfigString);

        public void ClearSpaConfig() => _file.Update(v => v.SpaConfig = null);

        public void Wipe()
        {
            _file.Wipe();
        }
    }
}
