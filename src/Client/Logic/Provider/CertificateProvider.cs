/*
 * Keeps the current CA certificate and the client VPN certificate, and raises an event whenever
 * either property is assigned, including assignments of null. RetrieveCaCertificate takes the CA
 * certificate from storage if it is there; otherwise it fetches one from the controller and sets
 * CertificationForceUpdate to VpnCert. That flag makes the next RetrieveVpnCertificate call ignore
 * any stored client certificate and build a new one from a fresh key pair, so the CA call has to
 * come first for this to take effect. StoreClientCertificate and RemoveClientCertificate locate
 * the stored client certificate by a name built from the controller URL and the claims token's
 * distinguished name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        private string _caCertificate;

        /// <summary>
        /// The setter raises OnCaCertificateUpdated on every assignment, even when the value is
        /// unchanged or null. SiteStatusProvider listens to this event and marks that it has
        /// changes to deploy.
        /// </summary>
        public string CaCertificate
        {
            get => _caCertificate;
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// RetrieveVpnCertificate reads this flag. It is set to VpnCert when a CA certificate is
        /// fetched, and SiteStatusProvider can set it to VpnCert or NextCaCert. It goes back to
        /// NoUpdate only after a new VPN certificate has been built.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        private string _vpnCertificate;

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // Only this class can assign the value, and each assignment raises
            // OnVpnCertificateUpdated. SiteStatusProvider answers that event by rebuilding its
            // site config.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new OpenSslProvider())
        {
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <summary>
        /// Returns null when the given storage already holds a certificate for the controller host,
        /// and otherwise returns whatever the fetcher gave back. Either way, CaCertificate is
        /// assigned and its event fires.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
            ISecureStorage storage)
        {
            var certificate = storage.FetchCaCertificate(controllerUrl.Url.Host);
            if (!string.IsNullOrEmpty(certificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = certificate;
                return null;
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            // A newly fetched CA certificate forces the next RetrieveVpnCertificate call to
            // replace the stored client certificate.
            CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return CaCertificate;
        }

        /// <summary>
        /// The next CA certificate is written to _secureStorage under the controller host, not to a
        /// storage passed in. An HttpNotFoundException means none is available and is only logged;
        /// any other exception reaches the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
            ClaimsToken token)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                var certificate = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, certificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        /// <summary>
        /// Clears only the VPN certificate and keeps the CA certificate. CleanUp clears both, and
        /// each assignment raises its own event.
        /// </summary>
        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }

        public void CleanUp()
        {
            CaCertificate = null;
            VpnCertificate = null;
        }

        /// <summary>
        /// If the site has no SPA key, an empty SpaConfig is returned. Otherwise Name is taken from
        /// the site Id and Key from the SPA key.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage,
            string storageName)
        {
            var vpnCertificateName = token.Info.DistinguishedName;
            // This assignment raises OnVpnCertificateUpdated even when storage returns null, so
            // listeners can run before a new certificate exists.
            VpnCertificate = storage.FetchClientCertificate(storageName);
            // A stored certificate is reused only while no VPN update is forced. For example, with
            // a stored certificate and NoUpdate the method returns true without calling the
            // controller; with VpnCert a new key pair is generated anyway.
            if (VpnCertificate != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info($"VPN certificate found in secure storage for '{vpnCertificateName}'.");
                return true;
            }

            Log.Info($"No VPN certificate found in secure storage for '{vpnCertificateName}'. Generating a key-pair for a new one.");
            var rsaKeyPair = _sslProvider.GenerateKeyPair();
            Log.Info("A new key-pair for VPN certificate is generated. Requesting for controller to create a certificate out of it.");

            if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var vpnCertificate, fetcher, token))
            {
                Log.Error($"VPN certificate signing for '{vpnCertificateName}' has failed.");
                // On failure the stored value (possibly null) stays in VpnCertificate and the
                // force flag is left as it was, so a later call tries again.
                return false;
            }

            Log.Info($"New VPN certificate for '{vpnCertificateName}' is retrieved from controller.");

            Log.Debug(vpnCertificate);
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info($"VPN certificate retrieved for {vpnCertificateName}.");
            // Combines the private key with the controller-signed certificate. SiteStatusProvider
            // sends this value as ClientCertificateP12.
            VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, vpnCertificate);
            return true;
        }

        /// <summary>
        /// A null result from the fetcher counts as a signing failure.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate,
            IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);
            return vpnCertificate != null;
        }

        public void StoreClientCertificate(ControllerUrl controllerUrl)
        {
            var vpnCertificateName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // Does nothing when there is no claims token or its distinguished name is empty, and
            // never overwrites a client certificate that is already stored.
            if (string.IsNullOrEmpty(vpnCertificateName) || ControllerCertificate.ClientCertificateExists(controllerUrl, _secureStorage, vpnCertificateName))
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, vpnCertificateName);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token no storage name can be built, so nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
