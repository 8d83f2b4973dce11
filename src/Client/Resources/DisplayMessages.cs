/*
 * Each property asks I18NHelper for the text stored under its own name on every read, so a
 * language change takes effect on the next read. Localize falls back to the key, so a name with no
 * text shows up as that name rather than as null.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// Texts shown to the user, in the current language.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// nameof keeps each key equal to its property name, so renaming a property also changes
        /// the key it looks up in I18NHelper's tables.
        /// </summary>
        public static string AdditionalAuthenticationFailed => I18NHelper.Localize(nameof(AdditionalAuthenticationFailed));
        public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));
        /// <summary>
        /// The English text contains a {0} placeholder, and this property returns it unformatted.
        /// </summary>
        public static string AutoLoginControllerUrlStatusMessage => I18NHelper.Localize(nameof(AutoLoginControllerUrlStatusMessage));
        public static string AutoLoginIdpStatusMessage => I18NHelper.Localize(nameof(AutoLoginIdpStatusMessage));
        public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));
        public static string InternalError => I18NHelper.Localize(nameof(InternalError));
        public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));
        public static string InvalidControllerUrl => I18NHelper.Localize(nameof(InvalidControllerUrl));
        public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));
        public static string InvalidOtp => I18NHelper.Localize(nameof(InvalidOtp));
        public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));
        public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));
        public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));
        public static string MissingIpV6Brackets => I18NHelper.Localize(nameof(MissingIpV6Brackets));
        public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));
        public static string NotAController => I18NHelper.Localize(nameof(NotAController));
        public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));
        public static string OnBoardingRequired => I18NHelper.Localize(nameof(OnBoardingRequired));
        public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));
        public static string SamlHttpResponseClose => I18NHelper.Localize(nameof(SamlHttpResponseClose));
        public static string SamlHttpResponseCloseWindow => I18NHelper.Localize(nameof(SamlHttpResponseCloseWindow));
        public static string SamlHttpResponseSuccessfullyAuthenticated => I18NHelper.Localize(nameof(SamlHttpResponseSuccessfullyAuthenticated));
        public static string SamlHttpResponseTitle => I18NHelper.Localize(nameof(SamlHttpResponseTitle));
        public static string CredentialsAuthenticationFailed => I18NHelper.Localize(nameof(CredentialsAuthenticationFailed));
        public static string CertificateAuthenticationFailed => I18NHelper.Localize(nameof(CertificateAuthenticationFailed));
        public static string NoAuthenticationCertificate => I18NHelper.Localize(nameof(NoAuthenticationCertificate));
        public static string NoCertificateSelected => I18NHelper.Localize(nameof(NoCertificateSelected));
        public static string SamlAuthenticationFailed => I18NHelper.Localize(nameof(SamlAuthenticationFailed));
        public static string SamlContinueInBrowser => I18NHelper.Localize(nameof(SamlContinueInBrowser));

        /// <summary>
        /// A logout reason sent by the interface is a text key; an unknown or empty one gives null.
        /// </summary>
        public static string ParseReason(string reason)
        {
            // Unlike the properties, this uses TryLocalize, so an unknown key gives null instead
            // of the key itself. For example, "Warning.SignOutAfterIdle" has English text but no
            // property here, so this is the only way it is reached.
            return I18NHelper.TryLocalize(reason);
        }
    }
}
