namespace Shared.Client.Service
{
    public interface IServiceListener
    {
        void Dispose(bool killConnections);
        void Dispose();
        void Start();
    }
}
