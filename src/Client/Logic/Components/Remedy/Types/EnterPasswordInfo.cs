namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
    }
}
