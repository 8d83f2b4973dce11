/*
 * Creates an IGatewayLogic for a protocol version, site and gateway name.
 */
namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogicFactory
    {
        IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName);
    }
}
