using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        /// <summary>
        /// Sending a message on a TCP/IP stream is done as:
        /// message + new line.
        /// A new line can be either be '\r', '\n' or a combination of '\r\n'.
        /// </summary>
        void SendMessage(string message);

        /// <summary>
        /// While receiving a message Shared expects a newline terminator, just like the sender does.
        /// </summary>
        string ReadMessage();
    }
}
