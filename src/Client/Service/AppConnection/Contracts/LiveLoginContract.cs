/*
 * Abstract base for the login-step contracts such as certificate, controller URL, credentials,
 * identity provider, OTP onboarding, SAML and trust certificate; each subclass supplies its own
 * Type name and step fields, while these members carry the state the steps share.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public abstract class LiveLoginContract : LiveActionContract
    {
        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName { get; set; }
        [DataMember(Name = "inputtedControllerUrl")]
        public string InputtedControllerUrl { get; set; }
        [DataMember(Name = "authenticating")]
        public bool Authenticating { get; set; }
        [DataMember(Name = "wizardEnabled")]
        public bool WizardEnabled { get; set; }
        [DataMember(Name = "gotoControllerUrl")]
        public bool GotoControllerUrl { get; set; }
        [DataMember(Name = "gotoProvider")]
        public bool GotoProvider { get; set; }
    }
}
