/*
 * A system-information step that shows OTP seed data: a message, a secret, a barcode and an OTP
 * auth URL, all fixed at construction and read-only afterwards.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpSeedInformationAction : SystemInformationAction
    {
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl) : base(message)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }
        
        public string Secret { get; }
        public string Barcode { get; }
        public string OtpAuthUrl { get; }
        
        /// <summary>
        /// A LiveOtpInformationContract is built and returned through the base
        /// LiveSystemInformationContract type, carrying all four construction values.
        /// </summary>
        internal override LiveSystemInformationContract CreateContract()
        {
            Log.Debug("[Contract: otpInformation]");
            return new LiveOtpInformationContract
            {
                Message = Message,
                Secret = Secret,
                Barcode = Barcode,
                OtpAuthUrl = OtpAuthUrl
            };
        }
    }
}
