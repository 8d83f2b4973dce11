/*
 * Declares one readable and writable Message string for implementers.
 */
namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    public interface IConsumable
    {
        string Message { get; set; }
    }
}
