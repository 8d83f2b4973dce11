namespace Shared.Client.Logic.Components.Remedy.ProviderActions
{
    public enum NewClientUpdateState
    {
    }
}
