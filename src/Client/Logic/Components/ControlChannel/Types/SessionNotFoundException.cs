using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway error -32004: the gateway knows no session for this client.
    /// </summary>
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException(string message) : base(message)
        {
        }
    }
}
