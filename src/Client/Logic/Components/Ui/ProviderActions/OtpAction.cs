/*
 * A remedy step that asks for a one-time PIN, optionally alongside push or FIDO2 tasks that this
 * action can cancel. A reply from the app passes through SubmitPin, which turns a null PIN into an
 * empty string before submitting. StopTask flags whichever tasks are attached as canceled.
 */
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpAction : RemedyAction<LiveOtpActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// RadiusState, Timeout and SendPassword are stored but not read anywhere in this class
        /// except RadiusState in ToString.
        /// </summary>
        public string RadiusState { get; set; }
        public int Timeout { get; set; }
        public bool Push { get; set; }
        public bool FIDO2 { get; set; }
        public bool SendPassword { get; set; }
        public PushOtpTask PushTask { get; set; }
        public FIDO2OtpTask FIDO2Task { get; set; }
        public string ExtraErrorMessage { get; set; }

        public string Otp { get; private set; }
        
        public OtpAction(string message, RemedyProperties remedyProperties) : base(message)
        {
            RemedyProperties = remedyProperties;
        }
        
        public void SubmitPin(string pin)
        {
            // After SubmitPin, Otp is never null: a null PIN becomes "", and "123456" stays
            // "123456".
            Otp = pin;
            if (pin == null)
            {
                Otp = "";
            }
            Submit();
        }

        public override string ToString()
        {
            return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}, Otp: {Otp}";
        }

        protected override void SubmitResponse(LiveOtpActionContract contract)
        {
            Log.Trace("[FeedTask: otpAction]");
            SubmitPin(contract.Pin);
            
        }

        protected override LiveOtpActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: otpAction]");
            // The outgoing contract carries the push and FIDO2 flags and the extra error, but not
            // Otp or Timeout.
            return new LiveOtpActionContract(Message, ExtraErrorMessage, Push, FIDO2, ShowSuccessfulCheck);
        }

        public void StopTask()
        {
            // Each task is checked on its own, so none, one or both may be flagged. Setting
            // Canceled does not wait for a task to stop.
            if (PushTask != null)
            {
                PushTask.Canceled = true;
            }

            if (FIDO2Task != null)
            {
                FIDO2Task.Canceled = true;
            }
        }
    }
}
