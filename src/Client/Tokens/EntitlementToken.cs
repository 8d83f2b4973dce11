namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public string Token { get; set; }
        public SiteInfo SiteInfo { get; set; }
        public EntitlementInfo EntitlementInfo { get; set; }
    }
}
