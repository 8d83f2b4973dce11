/*
 * Types for a control channel client: connection and disconnect-reason enums, message type codes,
 * delegates for channel closure and display messages, and the client interface. BeginLogin and
 * BeginUpdateTokens take claims, untrusted claims and entitlement tokens. Each returns a request
 * handler through which its bool result is collected. The client is disposable and exposes its
 * current Connection state.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Tokens;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);

    public enum Connection
    {
        Disconnected,
        Connected
    }

    public enum ControlChannelType
    {
        DisplayMessage,
        Otp,
        OtpWithError,
        OtpWithSeed,
        Reason,
        RenewPassword,
        Renewal,
        Revocation,
        SessionRemoved,
        Unknown
    }

    public enum DisconnectReason
    {
        General,
        ApiIncompatible,
        InternalServerError
    }

    public delegate void DisplayMessageDelegate(RemedyDisplayMessage remedyDisplayMessage);

    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }
        IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
        IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
    }
}
