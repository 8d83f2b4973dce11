/*
 * Login step for picking an identity provider from Providers, with a preset DefaultProvider, the
 * chosen SelectedProvider, and an error message when the choice fails validation.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveIdentityProviderContract : LiveLoginContract
    {
        public override string Type => "identityProvider";
        [DataMember(Name = "providers")]
        public string[] Providers { get; set; }
        [DataMember(Name = "defaultProvider")]
        public string DefaultProvider { get; set; }
        [DataMember(Name = "selectedProvider")]
        public string SelectedProvider { get; set; }
        [DataMember(Name = "validationErrorMessage")]
        public string ValidationErrorMessage { get; set; }
    }
}
