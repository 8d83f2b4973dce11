/*
 * Status values reported for a gateway, from TunnelUp to ServerError.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum GatewayStatus
    {
        TunnelUp,
        NoEntitlementToken,
        TokenInvalid,
        NoSession,
        NoVpndSubsciption,
        ServerError
    }
}
