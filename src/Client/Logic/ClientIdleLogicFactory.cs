/*
 * Builds idle logic that reads the controller API's InactivityTimeoutMinutes through a lambda.
 * Each instance therefore sees the current value on every Process call, not the value at creation.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory
    {
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ControllerApi _controllerApi;

        public ClientIdleLogicFactory(ISystemInformationProvider systemInformationProvider, ControllerApi controllerApi)
        {
            _systemInformationProvider = systemInformationProvider;
            _controllerApi = controllerApi;
        }

        public IClientIdleLogic Create()
        {
            return new ClientIdleLogic(_systemInformationProvider, () => _controllerApi.InactivityTimeoutMinutes);
        }
    }
}
