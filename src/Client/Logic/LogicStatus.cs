/*
 * Marks whether the logic is currently working or idle.
 */
namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Working,
        Idle
    }
}
