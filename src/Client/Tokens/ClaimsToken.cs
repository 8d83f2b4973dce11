namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        public string Token { get; set; }
        public ClaimsTokenInfo Info { get; set; }
    }
}
