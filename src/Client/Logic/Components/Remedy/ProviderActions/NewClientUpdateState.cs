namespace Shared.Client.Logic.Components.Remedy.ProviderActions
{
    /// <summary>
    /// Stage of a client update as the UI sees it (sent as the name).
    /// </summary>
    public enum NewClientUpdateState
    {
        Downloading,
        ReadyToInstall,
        Installing,
        Failed,
        Succeeded
    }
}
