namespace Shared.Client.Tokens
{
    public class UntrustedClaimsToken
    {
    }
}
