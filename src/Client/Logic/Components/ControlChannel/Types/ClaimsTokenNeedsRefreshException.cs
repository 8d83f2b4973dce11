using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway error -32001: the claims token must be refreshed.
    /// </summary>
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message) : base(message)
        {
        }
    }
}
