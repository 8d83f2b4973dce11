using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    /// <summary>
    /// Answer to a password renewal: the typed password, or data signed with the user's
    /// certificate.
    /// </summary>
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
        public string Password { get; set; }
        public SignedData SignedData { get; set; }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}";
        }
    }
}
