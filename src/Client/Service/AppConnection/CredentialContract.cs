/*
 * Internal login payload that ClientLiveSender.Login sends as "login", with the three values under
 * lowercase JSON keys.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection
{
    [DataContract]
    class CredentialContract
    {
        [DataMember(Name = "username")]
        public string Username { get; set; }
        [DataMember(Name = "password")]
        public string Password { get; set; }
        [DataMember(Name = "providerName")]
        public string ProviderName { get; set; }
    }
}
