using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException innerException, string message)
        {
        }
    }
}
