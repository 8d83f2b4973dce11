using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class NewEntitlementTokenRequiredException : Exception
    {
    }
}
