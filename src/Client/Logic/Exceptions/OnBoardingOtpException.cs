/*
 * Exception with a settable OtpMessage and only the default constructor.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
    }
}
