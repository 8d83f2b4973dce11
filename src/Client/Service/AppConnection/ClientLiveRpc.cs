/*
 * Keeps the client-side copy of the UI root model. Each time the base sync layer raises OnSave
 * with a JSON tree, the tree is converted to a LiveUiContract, stored in RootContract and
 * announced through OnRootContractUpdated.
 */
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.Rpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Service.AppConnection
{
    public class ClientLiveRpc : SimpleSyncRpc
    {
        public delegate void OnRootContractUpdatedDelegate(LiveUiContract contract);

        public OnRootContractUpdatedDelegate OnRootContractUpdated;

        public LiveUiContract RootContract
        {
            get;
            private set;
        }

        public ClientLiveRpc()
        {
            // Starts with an empty contract so RootContract is non-null before the first save
            // arrives.
            RootContract = new LiveUiContract();

            OnSave += HandleOnSaveDelegate;
        }

        private void HandleOnSaveDelegate(JContainer root)
        {
            RootContract = Serializer.ToTypeFromObject<LiveUiContract>(root);
            OnRootContractUpdated(RootContract);
        }
    }
}
