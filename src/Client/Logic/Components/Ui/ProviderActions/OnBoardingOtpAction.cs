/*
 * An onboarding step that shows enrollment data: a message, secret, barcode and OTP auth URL, plus
 * push and FIDO2 flags. It collects the entered OTP from the app. SubmitResponse stores the Otp
 * and submits with the contract's navigation flags. Because this inherits from
 * OnboardingLoginAction, any service-driven response throws.
 */
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OnBoardingOtpAction : OnboardingLoginAction<LiveOnBoardingOtpContract>
    {
        public string Message { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }
        public bool Push { get; set; }
        public bool FIDO2 { get; set; }
        public bool IsFIDO2RegistrationFlow { get; set; }
        public bool WaitingPush { get; set; }
        public ErrorMessage PinErrorMessage { get; set; }
        public string ExtraMessage { get; set; }
        public string Otp { get; set; }

        protected override void SubmitResponse(LiveOnBoardingOtpContract contract)
        {
            // The OTP is stored before SubmitWithLinks so the submission sees it; navigation
            // follows the contract's flags.
            Otp = contract.Otp;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }


        public override System.Collections.Generic.List<ErrorMessage> GetErrorMessages()
        {
            // Merges the base ErrorMessage with the PIN-specific one.
            return ErrorMessage.CreateErrorMessagesList(
                ErrorMessage,
                PinErrorMessage);
        }


        protected override LiveOnBoardingOtpContract CreateLoginContract()
        {
            Log.Debug("[Contract: onBoardingOtpAction]");
            // The four enrollment values go through the constructor and the rest through the
            // initializer. PinErrorMessage's text is included only when HasError is true.
            return new LiveOnBoardingOtpContract(Message, Secret, Barcode, OtpAuthUrl)
            {
                PinErrorMessage = ErrorMessage.HasError(PinErrorMessage) ? PinErrorMessage.Message : null,
                ExtraMessage = ExtraMessage,
                Otp = Otp,
                Push = Push,
                FIDO2 = FIDO2,
                IsFIDO2RegistrationFlow = IsFIDO2RegistrationFlow,
                WaitingPush = WaitingPush
            };
        }
    }
}
