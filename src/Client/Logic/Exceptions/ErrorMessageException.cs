/*
 * Exception that carries its message as a UiError for display.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    public class ErrorMessageException : Exception
    {
        public readonly UiError UiError;
        
        /// <summary>
        /// The message fills exactly one slot of the UiError: LocalError when isLocal is true,
        /// GlobalError otherwise. The other slot stays null.
        /// </summary>
        public ErrorMessageException(string message, bool isLocal = false) : base(message)
        {
            var errorMessage = new ErrorMessage(message);
            UiError = new UiError
            {
                GlobalError = isLocal ? null : errorMessage,
                LocalError = isLocal ? errorMessage : null
            };
        }
        
        public ErrorMessageException(string message, string extraMessage, bool isLocal = false) : this(message, isLocal)
        {
            UiError.ExtraMessage = extraMessage;
        }
    }
}
