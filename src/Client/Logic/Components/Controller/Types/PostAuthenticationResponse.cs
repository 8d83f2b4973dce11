/*
 * Holds an optional password warning contract; the empty constructor leaves it null.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PostAuthenticationResponse
    {
        public PostAuthenticationResponse()
        {
        }

        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
