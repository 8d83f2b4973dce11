/*
 * SAML sign-in step of the login flow, adding only a message to the shared login fields.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveSamlLoginContract : LiveLoginContract
    {
        public override string Type => "saml";

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
