/*
 * Client side of the UI connection: each method sends one named JSON-RPC request through the
 * injected IRpcCommunication. Arguments are wrapped in a contract where the receiver expects named
 * fields, and every method except GetAppStatus discards the reply.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Service.AppConnection.Contracts.Incoming;
using Shared.Communication.JsonRpc;
using Shared.Communication.Rpc.Interfaces;

namespace Shared.Client.Service.AppConnection
{
    public class ClientLiveSender
    {
        private readonly IRpcCommunication _rpc;

        public ClientLiveSender(IRpcCommunication rpc)
        {
            _rpc = rpc;
        }

        public void SetTaskResult(string id, object data)
        {
            // The id is the one the service gave the pending task in its UI model, and the
            // service's setTaskResult looks the task up by it.
            var contract = new ActionResultLiveContract
            {
                Id = id,
                Result = data
            };
            _rpc.RequestWithObject<object>("setTaskResult", contract);
        }


        /// <summary>
        /// Some of these names ("setControllerUrl", "login", "getAppStatus", "exit") are not
        /// methods of LiveRpc; the service link's HeadlessRpc serves them.
        /// </summary>
        public void SetControllerUrl(string controllerUrl)
        {
            _rpc.RequestWithObject<object>("setControllerUrl", controllerUrl);
        }

        public void Login(string username, string password, string providerName)
        {
            CredentialContract credentialContract = new CredentialContract {Username = username, Password = password, ProviderName = providerName};
            _rpc.RequestWithObject<object>("login", credentialContract);
        }

        public void Ready()
        {
            // Sent with no parameter object at all, unlike logout, getAppStatus and exit, which
            // pass null.
            _rpc.Request<object>("ready");
        }

        public void Logout()
        {
            _rpc.RequestWithObject<object>("logout", null);
        }

        public LiveAppStatusContract GetAppStatus()
        {
            return _rpc.RequestWithObject<LiveAppStatusContract>("getAppStatus", null);
        }

        public bool Exit()
        {
            _rpc.RequestWithObject<object>("exit", null);
            // Returns true once the request call has returned; the reply is not inspected.
            return true;
        }
        
    }
}
