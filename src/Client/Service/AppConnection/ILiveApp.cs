namespace Shared.Client.Service.AppConnection
{
    /// <summary>
    /// Where LiveLogic pushes the whole root model to the connected UIs.
    /// </summary>
    public interface ILiveApp
    {
        void Save(object data);
    }
}
