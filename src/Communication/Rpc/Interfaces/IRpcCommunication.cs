namespace Shared.Communication.Rpc.Interfaces
{
    /// <summary>
    /// Blocking JSON-RPC requests to the peer. An error answer throws RpcException, a lost
    /// connection IOException, no answer in time TimeoutException.
    /// </summary>
    public interface IRpcCommunication
    {
        T Request<T>(string method);

        /// <summary>
        /// The parameter is serialised as the whole "params" value (left out when null).
        /// </summary>
        T RequestWithObject<T>(string method, object parameter);
    }
}
