namespace Shared.Communication.JsonRpc.Interfaces
{
    public interface IJsonRpcService
    {
    }
}
