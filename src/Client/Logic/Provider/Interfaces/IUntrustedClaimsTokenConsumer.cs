/*
 * Read-only access to the untrusted claims token, plus an event that carries each new token.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IUntrustedClaimsTokenConsumer
    {
        UntrustedClaimsToken UntrustedClaimsToken { get; }
        event System.Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;
    }
}
