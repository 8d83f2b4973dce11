/*
 * Carries a password warning and its expiry text, both kept as given; LoginController queues one
 * when the claims result includes a warning.
 */
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Expires = expires;
            Message = message;
        }

        public string Message { get; set; }
        public string Expires { get; set; }
    }
}
