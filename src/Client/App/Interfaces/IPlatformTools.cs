/*
 * Platform hook with a single ShouldIBeRunning flag; NullPlatformTools always answers true.
 */
namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        bool ShouldIBeRunning { get; }
    }
}
