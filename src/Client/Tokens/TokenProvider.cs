using System;
using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Holds the current claims token and authorisation data for the logic, gateway and remedy
    /// threads. Setting a token raises its event (also for null) and resets its validity. A
    /// validity read back is the value set explicitly when that is not Valid, otherwise it follows
    /// the expiry: Expiring when less than max(60 s, 20 % of the lifetime) remains (at most half
    /// the lifetime), Expired from the expiry on.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        private readonly object _lock = new object();
        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;
        private TokenValidity _claimsTokenValidity;
        private TokenValidity _entitlementTokensValidity;
        private (string tokenId, DateTime time) _revocation;

        public event Action<ClaimsToken> OnClaimsTokenUpdated;
        public event Action<AuthorizationData> OnEntitlementTokensUpdated;

        public ClaimsToken ClaimsToken
        {
            get { lock (_lock) return _claimsToken; }
            set
            {
                lock (_lock)
                {
                    _claimsToken = value;
                    _claimsTokenValidity = TokenValidity.Valid;
                }
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get { lock (_lock) return _authorizationData; }
            set
            {
                lock (_lock)
                {
                    _authorizationData = value;
                    _entitlementTokensValidity = TokenValidity.Valid;
                }
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        public TokenValidity ClaimsTokenValidity
        {
            get
            {
                lock (_lock)
                {
                    return _claimsTokenValidity != TokenValidity.Valid || _claimsToken == null
                        ? _claimsTokenValidity
                        : Validity(_claimsToken.Info.IssuedUtc, _claimsToken.Info.ExpiresUtc);
                }
            }
            set { lock (_lock) _claimsTokenValidity = value; }
        }

        public TokenValidity EntitlementTokensValidity
        {
            get
            {
                lock (_lock)
                {
                    var tokens = _authorizationData?.Tokens;
                    if (_entitlementTokensValidity != TokenValidity.Valid || tokens == null || tokens.Count == 0)
                    {
                        return _entitlementTokensValidity;
                    }
                    var first = tokens.OrderBy(t => t.ExpiresUtc).First();
                    return Validity(first.IssuedUtc, first.ExpiresUtc);
                }
            }
            set { lock (_lock) _entitlementTokensValidity = value; }
        }

        private static TokenValidity Validity(DateTime issued, DateTime expires)
        {
            var now = DateTime.UtcNow;
            if (now >= expires)
            {
                return TokenValidity.Expired;
            }
            var lifetime = issued == DateTime.MinValue ? 0 : (expires - issued).TotalSeconds;
            var threshold = Math.Min(lifetime / 2, Math.Max(60, lifetime / 5));
            return (expires - now).TotalSeconds < threshold ? TokenValidity.Expiring : TokenValidity.Valid;
        }

        public EntitlementToken GetEntitlementToken(string siteName)
        {
            return AuthorizationData?.Tokens?.Find(token => token.SiteInfo.Name == siteName);
        }

        /// <summary>
        /// Seconds until the current claims token is revoked (by the last SetRevocationTime for
        /// it), else until it expires; 0 for any other token id.
        /// </summary>
        public int GetRevocationTime(string tokenId)
        {
            var token = ClaimsToken;
            if (token == null || token.Info.TokenId != tokenId)
            {
                return 0;
            }
            DateTime time;
            lock (_lock) time = _revocation.tokenId == tokenId ? _revocation.time : token.Info.ExpiresUtc;
            return (int)Math.Max(0, Math.Min(int.MaxValue, (time - DateTime.UtcNow).TotalSeconds));
        }

        public void SetRevocationTime(string tokenId, int secondsLeft)
        {
            lock (_lock) _revocation = (tokenId, DateTime.UtcNow.AddSeconds(secondsLeft));
        }

        public void CleanUp()
        {
            ClaimsToken = null;
            AuthorizationData = null;
        }
    }
}
