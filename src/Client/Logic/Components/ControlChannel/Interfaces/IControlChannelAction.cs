/*
 * Marks a control channel action with its ControlChannelType.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelAction
    {
        ControlChannelType Type { get; }
    }
}
