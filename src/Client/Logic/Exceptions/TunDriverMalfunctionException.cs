/*
 * Exception carrying only a message, with no data of its own.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class TunDriverMalfunctionException : Exception
    {
        public TunDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
