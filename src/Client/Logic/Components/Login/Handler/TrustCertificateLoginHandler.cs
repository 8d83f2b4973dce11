/*
 * Presents the controller's new CA certificate from LoginData.NewCertificate and acts on the
 * user's verdict. DefaultActionData fills the prompt by reading each field through
 * RetrieveCertificateInfo. Trusting stores the certificate under the controller URL's host, clears
 * the pending certificate and switching flag, and moves on to the provider step. Rejecting or
 * cancelling returns to the address step.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Wizard step that shows a controller CA not trusted yet; accepting stores it for the
    /// controller's host, rejecting goes back to the address step.
    /// </summary>
    public class TrustCertificateLoginHandler : LoginHandler<TrustCertificateAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly LoginData _loginData;

        public TrustCertificateLoginHandler(IActionCenterProvider actionCenter, ISecureStorage secureStorage, LoginData loginData)
            : base(actionCenter)
        {
            _secureStorage = secureStorage;
            _loginData = loginData;
        }

        /// <summary>
        /// A field of a certificate given as PEM or bare base64 DER; the fingerprint is upper-case
        /// hex without separators.
        /// </summary>
        public static string RetrieveCertificateInfo(string certificate, CertificateInfoType infoType)
        {
            // A "-----BEGIN" marker means PEM. Anything else must be base64 DER, or
            // Convert.FromBase64String throws a FormatException. The using disposes the parsed
            // certificate once the field is read.
            using var x509 = certificate.Contains("-----BEGIN")
                ? X509Certificate2.CreateFromPem(certificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            switch (infoType)
            {
                case CertificateInfoType.Subject:
                    return x509.Subject;
                case CertificateInfoType.Issuer:
                    return x509.Issuer;
                case CertificateInfoType.ValidFrom:
                    // NotBefore is in local time. Converting to UTC and using the "u" format gives
                    // the sortable universal form ending in Z, the same in every culture.
                    return x509.NotBefore.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture);
                case CertificateInfoType.ValidTo:
                    return x509.NotAfter.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture);
                default:
                    // Covers FingerprintSha256 and any other value. SHA-256 gives 32 bytes, shown
                    // as 64 hex characters.
                    return x509.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
            }
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Trust must always come from the user, never automatically.
            return false;
        }

        protected override void DefaultActionData(TrustCertificateAction action)
        {
            // The certificate is parsed once per field, five times in all; a malformed one throws
            // on the first call.
            var certificate = _loginData.NewCertificate;
            action.ControllerUrl = _loginData.ControllerUrl?.Url;
            action.Subject = RetrieveCertificateInfo(certificate, CertificateInfoType.Subject);
            action.Issuer = RetrieveCertificateInfo(certificate, CertificateInfoType.Issuer);
            action.ValidFrom = RetrieveCertificateInfo(certificate, CertificateInfoType.ValidFrom);
            action.ValidTo = RetrieveCertificateInfo(certificate, CertificateInfoType.ValidTo);
            action.Fingerprint = RetrieveCertificateInfo(certificate, CertificateInfoType.FingerprintSha256);
            action.SwitchingController = _loginData.SwitchingController;
        }

        protected override string AutoLoginText(TrustCertificateAction action)
        {
            return null;
        }

        protected override void RemoveErrorMessages(TrustCertificateAction action)
        {
        }

        protected override void HandleInput(TrustCertificateAction action)
        {
            if (!action.Trusted)
            {
                Log.Info("The controller's CA certificate was rejected.");
                Finish(LoginState.ControllerUrl);
                return;
            }

            // ControllerUrl is dereferenced without a check, so the address step must have set it
            // before this step runs.
            Log.Info($"Trusting the CA certificate of '{_loginData.ControllerUrl.Url.Host}'.");
            _secureStorage.StoreCaCertificate(_loginData.ControllerUrl.Url.Host, _loginData.NewCertificate);
            // Cleared only after storing, so a failed store leaves the certificate pending.
            _loginData.NewCertificate = null;
            _loginData.SwitchingController = false;
            Finish(LoginState.IdentityProvider);
        }

        protected override void HandleCancel(TrustCertificateAction action)
        {
            Finish(LoginState.ControllerUrl);
        }
    }
}
