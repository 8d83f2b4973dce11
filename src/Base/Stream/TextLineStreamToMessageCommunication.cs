/*
 * Adapts a byte stream to newline-terminated text messages. Sending appends CRLF and encodes as
 * UTF-8; reading appends decoded chunks to a buffer until a '\n' appears. Text after that newline
 * stays buffered for the next ReadMessage call.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// Received text not yet returned as a message; it persists between ReadMessage calls.
        /// </summary>
        private string _textBuffer = string.Empty;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void SendMessage(string message)
        {
            var data = Encoding.UTF8.GetBytes(message + "\r\n");
            _communication.Send(data);
        }

        public string ReadMessage()
        {
            while (true)
            {
                // Only '\n' is searched, so a buffer of "a\r\nb" returns "a\r" with its trailing
                // carriage return and keeps "b" buffered.
                var newlinePos = _textBuffer.IndexOf('\n');

                if(newlinePos != -1)
                {
                    var message = _textBuffer.Substring(0, newlinePos);
                    _textBuffer = _textBuffer.Substring(newlinePos + 1); // +1 = Skip newline-character

                    return message;
                }

                // incomming is blocking, and will (should) timeout eventually.
                var data = _communication.Read();
                // Reached only when no complete line is buffered; the loop then searches again
                // with the new text appended.
                _textBuffer += Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
