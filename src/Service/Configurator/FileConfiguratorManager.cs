/*
 * Keeps the service settings in two places: plain values in a JsonFile of Values under the data
 * folder, read and changed through Read and Update lambdas, and credentials plus CA certificates
 * in the ISecureStorage, to which those methods only delegate. The Remove methods for plain values
 * go through the property setters and write null. StoreAuthenticationCert writes a PKCS#12 file
 * into the data folder and returns its name, and GetAuthenticationCert later looks that name up in
 * the list the secure storage returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Host;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// The service configuration: controller URL, provider and certificate name in
    /// configurator.json of the data folder; credentials and certificates in the secure storage.
    /// </summary>
    public class FileConfiguratorManager : IConfiguratorManager
    {
        /// <summary>
        /// The JSON-shaped record behind the three string properties; a null field means the value
        /// is not set.
        /// </summary>
        public class Values
        {
            public string ControllerUrl;
            public string Provider;
            public string AuthenticationCertificateName;
        }

        private readonly string _dataFolder;
        private readonly ISecureStorage _secureStorage;
        private readonly JsonFile<Values> _file;

        public FileConfiguratorManager(string dataFolder, ISecureStorage secureStorage)
        {
            _dataFolder = dataFolder;
            _secureStorage = secureStorage;
            // The file name is fixed, so each data folder holds exactly one such configuration.
            _file = new JsonFile<Values>(Path.Combine(dataFolder, "configurator.json"));
        }

        /// <summary>
        /// Re-reads the file, so an edited file applies.
        /// </summary>
        public void ReloadConfiguration()
        {
            _file.Reload();
        }

        public string ServiceProvider
        {
            get => _file.Read(v => v.Provider);
            set => _file.Update(v => v.Provider = value);
        }

        public string ServiceControllerUrl
        {
            get => _file.Read(v => v.ControllerUrl);
            set => _file.Update(v => v.ControllerUrl = value);
        }

        public string ServiceAuthenticationCertificateName
        {
            get => _file.Read(v => v.AuthenticationCertificateName);
            set => _file.Update(v => v.AuthenticationCertificateName = value);
        }

        public void RemoveControllerUrl()
        {
            // Writes null through the setter, which the service handler's IsNullOrEmpty checks
            // treat as not configured.
            ServiceControllerUrl = null;
        }

        public void RemoveProvider()
        {
            ServiceProvider = null;
        }

        public void RemoveAuthenticationCertificateName()
        {
            ServiceAuthenticationCertificateName = null;
        }

        public void RemoveCredentials()
        {
            _secureStorage.RemoveCredentials();
        }

        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreCredentials(credentials);
        }

        public Credentials GetCredentials()
        {
            return _secureStorage.FetchCredentials();
        }

        public void RemoveCaCert(string hostname)
        {
            _secureStorage.RemoveCaCertificate(hostname);
        }

        public void StoreCaCert(string hostname, string base64Certificate)
        {
            _secureStorage.StoreCaCertificate(hostname, base64Certificate);
        }

        public string GetCaCert(string hostname)
        {
            return _secureStorage.FetchCaCertificate(hostname);
        }

        /// <summary>
        /// Copies the PKCS#12 without its password to certificates/NAME.p12 of the data folder,
        /// where the secure storage lists authentication certificates. NAME is the subject's
        /// common name with characters unfit for a file name replaced by '_'.
        /// </summary>
        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            // Exportable lets Export below write the private key out again.
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath,
                authenticationCertificatePassword, X509KeyStorageFlags.Exportable);
            var invalid = Path.GetInvalidFileNameChars();
            // Uses the subject's SimpleName (false selects the subject, not the issuer) and
            // replaces each invalid character with '_', so a common name "a/b" gives the file
            // a_b.p12; the invalid set depends on the platform.
            var name = new string(certificate.GetNameInfo(X509NameType.SimpleName, false)
                .Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            var folder = Path.Combine(_dataFolder, "certificates");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + ".p12");
            // Export without a password writes the key unprotected, and any existing file with the
            // same name is overwritten.
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12));
            if (!OperatingSystem.IsWindows())
            {
                // On Unix-like systems this limits the file to owner read and write (0600), since
                // the file holds an unprotected key.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return name;
        }

        public SecureCertificate GetAuthenticationCert(string name)
        {
            // Returns null when the storage returns no list or nothing matches; if several
            // certificates share the name, the first one wins.
            return _secureStorage.FetchAuthenticationCertificates()?.FirstOrDefault(certificate => certificate.Name == name);
        }
    }
}
