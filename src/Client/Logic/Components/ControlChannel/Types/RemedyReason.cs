namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyReason
    {
    }
}
