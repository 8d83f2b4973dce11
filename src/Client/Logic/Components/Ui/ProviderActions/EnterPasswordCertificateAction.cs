/*
 * A remedy step asking for a certificate password. It holds remedy properties and a delegate that
 * produces SignedData, both fixed at construction. The app's reply is acknowledged by submitting
 * without reading the contract, so no password is stored here. The outgoing contract carries only
 * the message and ShowSuccessfulCheck.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : RemedyAction<LiveEnterPasswordCertificateActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// The delegate is stored and exposed but not invoked anywhere in this class.
        /// </summary>
        public Func<SignedData> CreateSignedDataFunction { get; }

        public EnterPasswordCertificateAction(string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : base(message)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }
        
        protected override void SubmitResponse(LiveEnterPasswordCertificateActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordCertificateAction]");
            // The reply contract's contents are ignored.
            Submit();
        }

        protected override LiveEnterPasswordCertificateActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: EnterPasswordCertificateAction]");
            return new LiveEnterPasswordCertificateActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
