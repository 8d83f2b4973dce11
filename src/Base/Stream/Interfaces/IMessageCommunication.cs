/*
 * Contract for exchanging whole messages as byte arrays rather than stream chunks.
 */
namespace Shared.Base.Stream.Interfaces
{
    public interface IMessageCommunication
    {
        byte[] ReadMessage();
        void SendMessage(byte[] data);
    }
}
