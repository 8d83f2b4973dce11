/*
 * Username-and-password login step with a remember-me choice, a flag for whether credentials can
 * be stored, and an error message for a failed attempt.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveCredentialProviderContract : LiveLoginContract
    {
        public override string Type => "credentials";
        [DataMember(Name = "username")]
        public string Username { get; set; }
        [DataMember(Name = "password")]
        public string Password { get; set; }
        [DataMember(Name = "rememberMe")]
        public bool RememberMe { get; set; }
        [DataMember(Name = "credentialStorageAvailable")]
        public bool CredentialStorageAvailable { get; set; }
        [DataMember(Name = "credentialsErrorMessage")]
        public string CredentialsErrorMessage { get; set; }
    }
}
