namespace Shared.Service.Interfaces
{
    public interface ITextCommunicationFactory
    {
    }
}
