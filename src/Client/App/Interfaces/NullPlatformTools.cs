/*
 * Default IPlatformTools implementation whose ShouldIBeRunning is always true.
 */
namespace Shared.Client.App.Interfaces
{
    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;
    }
}
