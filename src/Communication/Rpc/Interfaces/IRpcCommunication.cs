namespace Shared.Communication.Rpc.Interfaces
{
    public interface IRpcCommunication
    {
        T Request<T>(string method);
        T RequestWithObject<T>(string method, object parameter);
    }
}
