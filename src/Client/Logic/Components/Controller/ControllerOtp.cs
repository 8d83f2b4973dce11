/*
 * Chooses the text shown for a failed OTP check: InternalError unless the failure is global,
 * AdditionalAuthenticationFailed for push or FIDO2 seeds, and otherwise InvalidOtp.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isGlobal)
        {
            var errorMessage = DisplayMessages.InvalidOtp;
            if (!isGlobal)
            {
                errorMessage = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                errorMessage = DisplayMessages.AdditionalAuthenticationFailed;
            }
            return errorMessage;
        }
    }
}
