using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway error -32005: the untrusted claims token was rejected.
    /// </summary>
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message) : base(message)
        {
        }
    }
}
