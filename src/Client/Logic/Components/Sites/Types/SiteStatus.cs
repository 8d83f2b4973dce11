namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteStatus
    {
        public SiteState SiteState { get; set; }
        public string Error { get; set; }
        public int ErrorCode { get; set; }
    }
}
