using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    /// <summary>
    /// A password remedy answer: one of Password, SignedData (certificate provider) or
    /// SamlResponse. ToString leaves out the secrets.
    /// </summary>
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
        public string Password { get; set; }
        public SignedData SignedData { get; set; }
        public string SamlResponse { get; set; }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Password: {Password != null}, SignedData: {SignedData != null}, SamlResponse: {SamlResponse != null}";
        }
    }
}
