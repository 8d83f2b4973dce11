namespace Shared.Client.Logic.IdentityProviders
{
    public class SamlProvider : IdentityProvider
    {
        public string RedirectUrl { get; set; }
        public string Token { get; set; }
    }
}
