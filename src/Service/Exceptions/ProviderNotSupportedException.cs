using System;

namespace Shared.Service.Exceptions
{
    /// <summary>
    /// A login step that the service (configurator) mode cannot answer.
    /// </summary>
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
