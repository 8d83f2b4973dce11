/*
 * Carries the message of the day that ParseMotd adds to a login's consumables.
 */
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
