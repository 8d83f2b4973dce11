using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Headless
{
    /// <summary>
    /// A service-link channel that can close itself right after the answer to the request being
    /// handled: the connection's worker handles a request and sends its answer on the same
    /// thread, so the next message that thread sends is that answer.
    /// </summary>
    public class HeadlessCommunication : ITextMessageCommunication
    {
        private readonly ITextMessageCommunication _communication;
        private int _closingThread = -1;

        public HeadlessCommunication(ITextMessageCommunication communication)
        {
            _communication = communication;
        }

        public void CloseAfterReply()
        {
            _closingThread = Environment.CurrentManagedThreadId;
        }

        public void SendMessage(string message)
        {
            try
            {
                _communication.SendMessage(message);
            }
            finally
            {
                if (_closingThread == Environment.CurrentManagedThreadId)
                {
                    Dispose();
                }
            }
        }

        public string ReadMessage()
        {
            return _communication.ReadMessage();
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
