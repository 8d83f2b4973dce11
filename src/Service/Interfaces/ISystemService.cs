/*
 * Contract for starting a service, with a blocking flag, and announcing its stop.
 */
namespace Shared.Service.Interfaces
{
    public interface ISystemService
    {
        void Stopping();
        void StartService(bool blocking = false);
    }
}
