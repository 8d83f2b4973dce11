using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Makes the server that service-link clients (configurators, a service-mode UI) connect to.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        ICommunicationServer CreateServerCommunication();
    }
}
