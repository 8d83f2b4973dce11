/*
 * Central store for the claims token, the authorization data and their validity, with events when
 * the claims token or the entitlement tokens change. Entitlement tokens are looked up by site
 * name, and revocation times are kept per token id.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ITokenProvider
    {
        ClaimsToken ClaimsToken { get; set; }
        AuthorizationData AuthorizationData { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }
        event System.Action<ClaimsToken> OnClaimsTokenUpdated;
        event System.Action<AuthorizationData> OnEntitlementTokensUpdated;
        EntitlementToken GetEntitlementToken(string siteName);
        int GetRevocationTime(string tokenId);
        void SetRevocationTime(string tokenId, int secondsLeft);
        void CleanUp();
    }
}
