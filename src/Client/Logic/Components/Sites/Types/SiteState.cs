namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Connected: the tunnel to a gateway is open; Up: the gateway accepted the login (READY).
    /// </summary>
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up,
    }
}
