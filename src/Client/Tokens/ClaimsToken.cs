namespace Shared.Client.Tokens
{
    /// <summary>
    /// The controller's claims token. Token is the compact form sent to gateways and as bearer
    /// token; a malformed token throws ArgumentException.
    /// </summary>
    public class ClaimsToken
    {
        public ClaimsToken(string token)
        {
            var payload = JwtPayload.Decode(token);
            Token = token;
            Info = new ClaimsTokenInfo
            {
                TokenId = (string)payload["jti"],
                DistinguishedName = (string)payload["dn"],
                Username = (string)payload["username"] ?? (string)payload["sub"],
                FirstName = (string)payload["firstName"],
                LastName = (string)payload["lastName"],
                IssuedUtc = JwtPayload.Time(payload, "iat", System.DateTime.MinValue),
                ExpiresUtc = JwtPayload.Time(payload, "exp", System.DateTime.MaxValue)
            };
        }

        public string Token { get; }
        public ClaimsTokenInfo Info { get; }
    }
}
