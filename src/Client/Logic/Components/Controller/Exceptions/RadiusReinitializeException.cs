using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge is no longer valid: a new seed must be requested. Message is the HTTP
    /// error's; ServerMessage is the controller's text for the user and may be null.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException innerException, string message) : base(innerException?.Message, innerException)
        {
            ServerMessage = message;
        }

        public string ServerMessage { get; }
    }
}
