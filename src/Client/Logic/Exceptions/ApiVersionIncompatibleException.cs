/*
 * Exception carrying a message and the inner exception that caused it, with no data of its own.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception e) : base(message, e)
        {
        }
    }
}
