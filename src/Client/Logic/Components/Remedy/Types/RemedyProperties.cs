namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class RemedyProperties
    {
        public string ClaimSuffix { get; set; }
    }
}
