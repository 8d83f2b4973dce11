/*
 * Carries the expiry text, together with the base class's Message, into a
 * LivePasswordExpirationActionContract. The reply contract is never read: SubmitResponse calls
 * Submit directly.
 */
using Shared.Client.Service.Live.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Warning that the password expires soon; any answer acknowledges it.
    /// </summary>
    public class PasswordExpirationAction : RemedyAction<LivePasswordExpirationActionContract>
    {
        /// <summary>
        /// Kept exactly as given; it is passed on without parsing.
        /// </summary>
        public string Expires { get; }

        public PasswordExpirationAction(string message, string expires) : base(message)
        {
            Expires = expires;
        }

        protected override void SubmitResponse(LivePasswordExpirationActionContract contract)
        {
            Submit();
        }

        protected override LivePasswordExpirationActionContract CreateRemedyContract()
        {
            return new LivePasswordExpirationActionContract(Message, Expires);
        }
    }
}
