using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.Rpc
{
    public abstract class SimpleSyncRpc : IJsonRpcService
    {
        public event System.Action<JContainer> OnSave;
    }
}
