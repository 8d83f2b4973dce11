using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Gateway error -32003: the entitlement token was rejected.
    /// </summary>
    public class NewEntitlementTokenRequiredException : Exception
    {
        public NewEntitlementTokenRequiredException(string message) : base(message)
        {
        }
    }
}
