/*
 * Wraps one error text. A null ErrorMessage and one with an empty text both count as no error.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message = "") => Message = message;

        public string Message { get; }

        /// <summary>
        /// Null-safe: a null instance, a null Message or an empty Message all return false.
        /// </summary>
        public static bool HasError(ErrorMessage errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage?.Message))
            {
                return false;
            }

            return true;
        }

        public static List<ErrorMessage> CreateErrorMessagesList(ErrorMessage errorMessage1,
            ErrorMessage errorMessage2)
        {
            return CreateErrorMessagesList(new List<ErrorMessage>
            {
                errorMessage1, errorMessage2
            });
        }

        /// <summary>
        /// Keeps only the entries that carry an error, so nulls and blanks drop out. A null list
        /// gives null, not an empty list.
        /// </summary>
        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            return errors?.Where(HasError).ToList();
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }
}
