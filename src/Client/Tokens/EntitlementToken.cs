using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// An entitlement token for one site, parsed from the claims "site" and "entitlement" of the
    /// controller's compact JWT. Token is the compact form sent to the site's gateways.
    /// </summary>
    public class EntitlementToken
    {
        public EntitlementToken(string token)
        {
            var payload = JwtPayload.Decode(token);
            Token = token;
            SiteInfo = payload["site"]?.ToObject<SiteInfo>() ?? throw new ArgumentException("The entitlement token names no site.");
            SiteInfo.Gateways ??= new List<GatewayInfo>();
            EntitlementInfo = payload["entitlement"]?.ToObject<EntitlementInfo>() ?? new EntitlementInfo();
            IssuedUtc = JwtPayload.Time(payload, "iat", DateTime.MinValue);
            ExpiresUtc = JwtPayload.Time(payload, "exp", DateTime.MaxValue);
        }

        public string Token { get; }
        public SiteInfo SiteInfo { get; }
        public EntitlementInfo EntitlementInfo { get; }
        public DateTime IssuedUtc { get; }
        public DateTime ExpiresUtc { get; }
    }
}
