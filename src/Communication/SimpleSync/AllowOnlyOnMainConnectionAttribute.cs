using System;

namespace Shared.Communication.SimpleSync
{
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        public AllowOnlyOnMainConnectionAttribute(bool allowOnlyOnMainConnection)
        {
        }
    }
}
