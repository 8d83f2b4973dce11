namespace Shared.Client.Tokens
{
    public class UntrustedClaimsToken
    {
        public string Token { get; set; }
    }
}
