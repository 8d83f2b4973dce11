using System.Collections.Generic;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Controller
{
    public class TokenProviderTests
    {
        private static ClaimsToken Claims(int lifetime, int left)
        {
            return new ClaimsToken(TestData.Jwt($"{{\"jti\":\"c1\",\"iat\":{TestData.UnixTime(left - lifetime)},\"exp\":{TestData.UnixTime(left)}}}"));
        }

        [Theory]
        [InlineData(3600, 3000, TokenValidity.Valid)]
        [InlineData(3600, 700, TokenValidity.Expiring)]
        [InlineData(60, 40, TokenValidity.Valid)]
        [InlineData(60, 20, TokenValidity.Expiring)]
        [InlineData(3600, -1, TokenValidity.Expired)]
        public void ValidityFollowsExpiry(int lifetime, int left, TokenValidity expected)
        {
            var entitlement = new EntitlementToken(TestData.Jwt($"{{\"site\":{{\"name\":\"Office\"}},\"iat\":{TestData.UnixTime(left - lifetime)},\"exp\":{TestData.UnixTime(left)}}}"));
            var provider = new TokenProvider
            {
                ClaimsToken = Claims(lifetime, left),
                AuthorizationData = new AuthorizationData { Tokens = new List<EntitlementToken> { entitlement } }
            };
            Assert.Equal(expected, provider.ClaimsTokenValidity);
            Assert.Equal(expected, provider.EntitlementTokensValidity);
        }

        [Fact]
        public void SettingATokenResetsItsValidityAndRaisesItsEvent()
        {
            var provider = new TokenProvider();
            var claims = new List<ClaimsToken>();
            var authorizations = new List<AuthorizationData>();
            provider.OnClaimsTokenUpdated += claims.Add;
            provider.OnEntitlementTokensUpdated += authorizations.Add;
            var token = Claims(3600, 3000);
            var data = new AuthorizationData { Tokens = new List<EntitlementToken> { new EntitlementToken(TestData.Jwt("{\"site\":{\"name\":\"Office\"}}")) } };

            provider.ClaimsToken = token;
            provider.AuthorizationData = data;
            provider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            provider.EntitlementTokensValidity = TokenValidity.Expired;
            Assert.Equal((TokenValidity.NeedsRefresh, TokenValidity.Expired), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
            provider.ClaimsToken = token;
            provider.AuthorizationData = data;
            Assert.Equal((TokenValidity.Valid, TokenValidity.Valid), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));

            Assert.Same(data.Tokens[0], provider.GetEntitlementToken("Office"));
            Assert.Null(provider.GetEntitlementToken("Lab"));
            Assert.InRange(provider.GetRevocationTime("c1"), 2990, 3000);
            Assert.Equal(0, provider.GetRevocationTime("other"));

            provider.CleanUp();
            Assert.Equal(new[] { token, token, null }, claims);
            Assert.Equal(new[] { data, data, null }, authorizations);
        }
    }
}
