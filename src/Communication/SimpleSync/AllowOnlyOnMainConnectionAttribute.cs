using System;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// With true, the method runs only when called on the main connection; elsewhere the call is
    /// answered with error -32000.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        public bool Value { get; }

        public AllowOnlyOnMainConnectionAttribute(bool allowOnlyOnMainConnection)
        {
            Value = allowOnlyOnMainConnection;
        }
    }
}
