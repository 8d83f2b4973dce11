namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        public ClaimsTokenInfo Info { get; set; }
    }
}
