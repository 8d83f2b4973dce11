using System;

namespace Shared.Client.Resources
{
    public static class DisplayMessages
    {
        public static string AdditionalAuthenticationFailed { get; set; }
        public static string ApiIncompatibleError { get; set; }
        public static string AutoLoginControllerUrlStatusMessage { get; set; }
        public static string AutoLoginIdpStatusMessage { get; set; }
        public static string ControllerConnectionError { get; set; }
        public static string InternalError { get; set; }
        public static string InvalidCertificateError { get; set; }
        public static string InvalidControllerUrl { get; set; }
        public static string InvalidIdentityProvider { get; set; }
        public static string InvalidOtp { get; set; }
        public static string InvalidPassword { get; set; }
        public static string LicenseError { get; set; }
        public static string LoginFailed { get; set; }
        public static string MissingIpV6Brackets { get; set; }
        public static string NoEntitlementToken { get; set; }
        public static string NotAController { get; set; }
        public static string OnBoardingFailedError { get; set; }
        public static string OnBoardingRequired { get; set; }
        public static string PleaseContactYourAdministrator { get; set; }
        public static string SamlHttpResponseClose { get; set; }
        public static string SamlHttpResponseCloseWindow { get; set; }
        public static string SamlHttpResponseSuccessfullyAuthenticated { get; set; }
        public static string SamlHttpResponseTitle { get; set; }
        public static string ParseReason(string reason)
        {
            throw new NotImplementedException();
        }
    }
}
