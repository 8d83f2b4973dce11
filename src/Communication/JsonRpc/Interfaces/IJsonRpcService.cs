namespace Shared.Communication.JsonRpc.Interfaces
{
    /// <summary>
    /// Marks an object whose public methods JsonRpcDispatcher may call by name.
    /// </summary>
    public interface IJsonRpcService
    {
    }
}
