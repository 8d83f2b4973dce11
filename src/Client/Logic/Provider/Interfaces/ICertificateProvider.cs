/*
 * Holds the client's CA and VPN certificates and a forced-update setting, with one change event
 * for each certificate. The retrieve methods take the fetcher and storage as arguments instead of
 * holding them, and RetrieveVpnCertificate reports its outcome as a bool. The provider also gives
 * an SPA config for an entitlement token and stores or removes the client certificate per
 * controller URL.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        event CaCertificateInfoUpdated OnCaCertificateUpdated;
        string CaCertificate { get; set; }
        CertificationForceUpdate CertificationForceUpdate { get; set; }
        string VpnCertificate { get; }
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);
        void CleanLoginTokens();
        void CleanUp();
        SpaConfig GetSpa(EntitlementToken entitlementToken);
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);
        void StoreClientCertificate(ControllerUrl controllerUrl);
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
