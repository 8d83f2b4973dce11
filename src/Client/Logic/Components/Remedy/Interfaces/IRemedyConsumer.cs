namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    public interface IRemedyConsumer
    {
    }
}
