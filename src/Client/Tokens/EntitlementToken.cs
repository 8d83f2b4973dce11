namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public SiteInfo SiteInfo { get; set; }
        public EntitlementInfo EntitlementInfo { get; set; }
    }
}
