/*
 * Contract for protected client storage. It offers an availability check, credentials, onboarding
 * cookies by key, current and next CA certificates per hostname, and client certificates held as
 * base64 PKCS#12 per distinguished name. It also stores, fetches and clears the SPA configuration
 * string, verifies base64 certificates, migrates a hostname's next CA certificate between
 * onboarding prefixes, and wipes everything through Wipe.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        bool Available();

        void StoreCredentials(Credentials credentials);

        Credentials FetchCredentials();

        void RemoveCredentials();

        List<SecureCertificate> FetchAuthenticationCertificates();

        void StoreOnBoardingCookie(string key, string value);

        string FetchOnBoardingCookie(string key);

        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

        string FetchCaCertificate(string hostname);

        void RemoveCaCertificate(string hostname);

        bool VerifyCertificate(string base64EncodedCertificate);

        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);

        string FetchNextCaCertificate(string hostname);

        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);

        string FetchClientCertificate(string distinguishedName);

        void RemoveClientCertificate(string distinguishedName);

        string GetSpaConfig();

        void StoreSpaConfig(string urlConfigString);

        void ClearSpaConfig();

        void Wipe();
    }
}
