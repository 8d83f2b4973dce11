/*
 * Builds the key under which an on-boarding cookie is stored. The key is a prefix taken from the
 * CA certificate's SHA-256 fingerprint, then the provider's distinguished key, optionally followed
 * by the device id.
 */
using System.Text.RegularExpressions;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo, bool includeDeviceId)
        {
            string distinguished = provider.CreateDistinguishedOnBoardingCookieKey();
            // No key at all when the provider has no distinguished part; callers must handle null.
            if (string.IsNullOrEmpty(distinguished))
            {
                return null;
            }

            string prefix = GetOnBoardingPrefix(caCertificate);
            return includeDeviceId ? $"{prefix}-{distinguished}-{deviceInfo.DeviceId}" : $"{prefix}-{distinguished}";
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            string fingerPrint = TrustCertificateLoginHandler.RetrieveCertificateInfo(caCertificate, CertificateInfoType.FingerprintSha256);
            // Lowercases the fingerprint and puts a colon after every pair of characters except
            // the last, so "AB12CD" becomes "ab:12:cd".
            return $"onboardingcookie-{Regex.Replace(fingerPrint.ToLower(), "(..(?!$))", "$1:")}";
        }
    }
}
