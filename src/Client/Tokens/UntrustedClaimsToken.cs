namespace Shared.Client.Tokens
{
    /// <summary>
    /// The device claims in the form sent to the controller (authorisation) and to gateways.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public UntrustedClaimsToken(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }
}
