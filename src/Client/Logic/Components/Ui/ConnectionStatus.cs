/*
 * Overall connection states, from idle and not logged in through partial connection to
 * disconnecting.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        NotLoggedIn,
        Connecting,
        Connected,
        PartiallyConnected,
        NoneConnected,
        Disconnecting,
    }
}
