/*
 * Callbacks for control channel messages: display messages, OTP and password prompts, reasons,
 * token renewal and revocation, and session removal, each receiving its own message type.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public interface IControlChannelHandler
    {
        void DisplayMessage(RemedyDisplayMessage remedyDisplayMessage);
        void OtpAuthentication(RemedyOtp remedyOtp);
        void RenewPassword(RemedyEnterPassword enterPassword);
        void Reason(RemedyReason remedyReason);
        void TokenRenewal(TokenRenewal tokenRenewal);
        void TokenRevocation(TokenRevocation tokenRevocation);
        void SessionRemoved(SessionRemoved reason);
    }
}
