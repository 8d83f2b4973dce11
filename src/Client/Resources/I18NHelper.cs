/*
 * Resolves text keys in two steps, the current language's table and then English. Localize then
 * falls back to the key, while TryLocalize reports a miss as null. The current language is one
 * static field, set by SetLanguageFromLocale and read on every lookup, so all callers share it.
 */
using System.Collections.Generic;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Looks texts up by key in the current language, then in English, and falls back to the key
    /// itself. Only English is shipped.
    /// </summary>
    public static class I18NHelper
    {
        /// <summary>
        /// The outer key is a lower-case language code and the inner key is a text key. Both use
        /// the default case-sensitive comparer, so "invalidotp" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["AdditionalAuthenticationFailed"] = "Additional authentication failed.",
                ["ApiIncompatibleError"] = "This client version is not compatible with the controller.",
                ["AutoLoginControllerUrlStatusMessage"] = "Connecting to {0}...",
                ["AutoLoginIdpStatusMessage"] = "Selecting sign-in method...",
                ["ControllerConnectionError"] = "Connection to the controller failed.",
                ["InternalError"] = "An internal error occurred.",
                ["InvalidCertificateError"] = "The controller's certificate could not be verified.",
                ["InvalidControllerUrl"] = "Invalid controller address.",
                ["InvalidIdentityProvider"] = "Unknown identity provider.",
                ["InvalidOtp"] = "Invalid one-time password.",
                ["InvalidPassword"] = "Invalid password.",
                ["LicenseError"] = "The license limit has been reached.",
                ["LoginFailed"] = "Sign-in failed.",
                ["MissingIpV6Brackets"] = "IPv6 addresses must be enclosed in brackets.",
                ["NoEntitlementToken"] = "No access has been granted to you.",
                ["NotAController"] = "The address does not belong to a controller.",
                ["OnBoardingFailedError"] = "Device on-boarding failed.",
                ["OnBoardingRequired"] = "Device on-boarding is required. Please sign in again.",
                ["PleaseContactYourAdministrator"] = "Please contact your administrator.",
                ["SamlHttpResponseTitle"] = "Sign-in",
                ["SamlHttpResponseSuccessfullyAuthenticated"] = "You have been signed in.",
                ["SamlHttpResponseCloseWindow"] = "You can close this window.",
                ["SamlHttpResponseClose"] = "Close",
                ["CredentialsAuthenticationFailed"] = "Invalid user name or password.",
                ["CertificateAuthenticationFailed"] = "The certificate was not accepted.",
                ["NoAuthenticationCertificate"] = "No certificate for sign-in is available.",
                ["NoCertificateSelected"] = "Please select a certificate.",
                ["SamlAuthenticationFailed"] = "Signing in through the browser has failed.",
                ["SamlContinueInBrowser"] = "Please continue signing in in your browser.",
                ["Warning.SignOutAfterIdle"] = "You have been signed out after a period of inactivity."
            }
        };

        /// <summary>
        /// Static and shared by all callers. It only ever holds a key present in Languages, which
        /// is why TryLocalize can index Languages with it directly.
        /// </summary>
        private static string _language = "en";

        /// <summary>
        /// "de-DE" selects "de"; a language without texts keeps English.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
            // Null becomes an empty string, and the part before the first '-' or '_' is
            // lower-cased. Example: "pt_BR" gives "pt", which has no table, so English stays; null
            // or "" gives "" and also falls back.
            var language = (locale ?? "").Split('-', '_')[0].ToLowerInvariant();
            _language = Languages.ContainsKey(language) ? language : "en";
        }

        public static string Localize(string key)
        {
            // A miss returns the key unchanged, so Localize("Foo") returns "Foo", and a null key
            // stays null.
            return TryLocalize(key) ?? key;
        }

        /// <summary>
        /// The text for key, or null when no language has it.
        /// </summary>
        internal static string TryLocalize(string key)
        {
            // Null is checked first because Dictionary.TryGetValue throws ArgumentNullException on
            // a null key.
            if (key == null)
            {
                return null;
            }

            // When the current language is English, both lookups use the same table; otherwise the
            // English table supplies keys the current one lacks.
            if (Languages[_language].TryGetValue(key, out var text) || Languages["en"].TryGetValue(key, out text))
            {
                return text;
            }

            return null;
        }
    }
}
