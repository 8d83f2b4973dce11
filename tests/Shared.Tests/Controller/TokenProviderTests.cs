/*
 * Checks how TokenProvider rates token validity from iat and exp, and how setting tokens resets
 * validity, raises events and feeds entitlement lookup and revocation times. The tokens are
 * unsigned JWTs made by SignInClient.Jwt.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Controller
{
    public class TokenProviderTests
    {
        /// <summary>
        /// Payload fields for a token issued lifetime seconds before exp, with left seconds still
        /// to run; for example (3600, 700) gives an iat 2900 seconds ago and an exp 700 seconds
        /// ahead.
        /// </summary>
        private static string Payload(int lifetime, int left)
        {
            return $"\"jti\":\"c1\",\"iat\":{SignInClient.UnixTime(left - lifetime)},\"exp\":{SignInClient.UnixTime(left)}";
        }

        private static AuthorizationData Office(string times = "\"x\":0")
        {
            // An Office entitlement token; by default times is a dummy field, which keeps the JSON
            // valid without iat or exp.
            return new AuthorizationData { Tokens = new List<EntitlementToken> { new EntitlementToken(SignInClient.Jwt($"{{\"site\":{{\"name\":\"Office\"}},{times}}}")) } };
        }

        /// <summary>
        /// 700 of 3600 left and 20 of 60 are Expiring, while 3000 of 3600 and 40 of 60 are Valid,
        /// so the cutoff scales with the lifetime rather than being a fixed number of seconds.
        /// </summary>
        [Theory]
        [InlineData(3600, 3000, TokenValidity.Valid)]
        [InlineData(3600, 700, TokenValidity.Expiring)]
        [InlineData(60, 40, TokenValidity.Valid)]
        [InlineData(60, 20, TokenValidity.Expiring)]
        [InlineData(3600, -1, TokenValidity.Expired)]
        public void ValidityFollowsExpiry(int lifetime, int left, TokenValidity expected)
        {
            var provider = new TokenProvider
            {
                ClaimsToken = new ClaimsToken(SignInClient.Jwt($"{{{Payload(lifetime, left)}}}")),
                AuthorizationData = Office(Payload(lifetime, left))
            };
            // Claims and entitlement validity are checked together because both tokens carry the
            // same times.
            Assert.Equal((expected, expected), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
        }

        [Fact]
        public void SettingATokenResetsItsValidityAndRaisesItsEvent()
        {
            var provider = new TokenProvider();
            var events = new List<object>();
            provider.OnClaimsTokenUpdated += events.Add;
            provider.OnEntitlementTokensUpdated += events.Add;
            var token = new ClaimsToken(SignInClient.Jwt($"{{{Payload(3600, 3000)}}}"));
            var data = Office();

            provider.ClaimsToken = token;
            provider.AuthorizationData = data;
            provider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            provider.EntitlementTokensValidity = TokenValidity.Expired;
            Assert.Equal((TokenValidity.NeedsRefresh, TokenValidity.Expired), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
            // Validity set by hand is reset to Valid when a token is assigned again, even the same
            // one.
            provider.ClaimsToken = token;
            provider.AuthorizationData = data;
            Assert.Equal((TokenValidity.Valid, TokenValidity.Valid), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));

            Assert.Same(data.Tokens[0], provider.GetEntitlementToken("Office"));
            Assert.Null(provider.GetEntitlementToken("Lab"));
            // The revocation time for jti c1 is the seconds left until exp, about 3000 allowing
            // for time spent in the test; an unknown id gives 0.
            Assert.InRange(provider.GetRevocationTime("c1"), 2990, 3000);
            Assert.Equal(0, provider.GetRevocationTime("other"));
            // SetRevocationTime replaces it with 30 seconds from now.
            provider.SetRevocationTime("c1", 30);
            Assert.InRange(provider.GetRevocationTime("c1"), 29, 30);
            // CleanUp clears both tokens and raises both events with null, which are the last two
            // entries.
            provider.CleanUp();
            Assert.Equal(new object[] { token, data, token, data, null, null }, events);
        }
    }
}
