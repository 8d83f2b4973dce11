/*
 * Keeps the list of certificates offered for login and the one chosen, converting between a list
 * index and a certificate in both directions. An index arrives either directly through Submit or
 * from the app's contract through SubmitResponse. It is resolved to a certificate, and then
 * SubmitWithLinks records the navigation flags and submits. ServiceResponse instead picks the
 * certificate whose name matches the configured one. CreateLoginContract turns the selection back
 * into an index and sends it along with the certificate names.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction<LiveCertificateContract>
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }

        public void Submit(int selectedCertificateIndex, bool gotoControllerUrl = false, bool gotoProvider = false)
        {
            // The certificate is resolved before SubmitWithLinks, so the submitted state already
            // carries the selection.
            SelectedCertificate = FindCertificateUsingIndex(selectedCertificateIndex);
            SubmitWithLinks(gotoControllerUrl, gotoProvider);
        }

        private SecureCertificate FindCertificateUsingIndex(int index)
        {
            // Yields null when the list is null or the index is past the end; with three
            // certificates, index 3 gives null and index 2 gives the third.
            return Certificates != null && Certificates.Count > index ? Certificates[index] : null;
        }

        protected override void SubmitResponse(LiveCertificateContract contract)
        {
            Log.Trace("[FeedTask: certificateLoginAction]");
            Submit(contract.SelectedCertificateIndex, contract.GotoControllerUrl, contract.GotoProvider);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // The match is by name; a null list or no match leaves SelectedCertificate null. The
            // parameterless Submit does not touch GotoControllerUrl or GotoProvider, so they keep
            // their earlier values.
            SelectedCertificate = Certificates?.Find(cert => cert.Name == configurationManager.ServiceAuthenticationCertificateName);
            Submit();
        }

        protected override LiveCertificateContract CreateLoginContract()
        {
            Log.Debug("[Contract: certificateLoginAction]");
            var selectedCertificateIndex = FindIndex(Certificates, SelectedCertificate);

            // When Certificates is null, the contract gets a one-element array holding an empty
            // string rather than null.
            var certificateNames = Certificates?.Select(certificate => certificate.Name);
            return new LiveCertificateContract
            {
                SelectedCertificateIndex = selectedCertificateIndex,
                Certificates = certificateNames?.ToArray() ?? new string[] { "" }
            };
        }

        private static int FindIndex(List<SecureCertificate> list, SecureCertificate item)
        {
            // The match is by Id, and a null list or a miss (-1) both fall back to 0, so the index
            // sent is never negative. For ids [a, b, c] with b selected this gives 1, but with
            // nothing selected it also gives 0, which is the same value as the first certificate.
            var selectedCertificateIndex = list?.FindIndex(certificate => certificate.Id == item?.Id) ?? 0;
            return selectedCertificateIndex == -1 ? 0 : selectedCertificateIndex;
        }
    }
}
