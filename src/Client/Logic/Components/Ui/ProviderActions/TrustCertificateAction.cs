/*
 * Sends the certificate's subject, issuer, validity dates, fingerprint and controller-switch flag
 * in a LiveTrustCertificateContract. The user's yes or no comes back in the reply and is stored in
 * Trusted. The step then submits with the reply's navigation links.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Login step that asks whether to trust the controller's CA certificate.
    /// </summary>
    public class TrustCertificateAction : LoginAction<LiveTrustCertificateContract>
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string Fingerprint { get; set; }
        public bool SwitchingController { get; set; }
        /// <summary>
        /// Written only from a reply and never sent in the contract; it stays false until an answer
        /// arrives.
        /// </summary>
        public bool Trusted { get; set; }

        protected override void SubmitResponse(LiveTrustCertificateContract contract)
        {
            Log.Trace("[FeedTask: trustCertificateAction]");
            // Stored before SubmitWithLinks runs, so the answer is already set during submission.
            Trusted = contract.Trusted;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveTrustCertificateContract CreateLoginContract()
        {
            return new LiveTrustCertificateContract
            {
                Subject = Subject,
                Issuer = Issuer,
                ValidFrom = ValidFrom,
                ValidTo = ValidTo,
                Fingerprint = Fingerprint,
                SwitchingController = SwitchingController
            };
        }
    }
}
