using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// Base of the objects a SimpleSyncConnection serves. Its public methods are the callable
    /// JSON-RPC methods; an incoming "save" notification raises OnSave instead.
    /// </summary>
    public abstract class SimpleSyncRpc : IJsonRpcService
    {
        public event System.Action<JContainer> OnSave;

        internal void RaiseSave(JContainer data)
        {
            OnSave?.Invoke(data);
        }
    }
}
