/*
 * Contract exposing the control channel URL, creating a control channel client for a gateway
 * logic, and cleaning up.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        Uri ControlChannelUrl { get; }
        IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
        void CleanUp();
    }
}
