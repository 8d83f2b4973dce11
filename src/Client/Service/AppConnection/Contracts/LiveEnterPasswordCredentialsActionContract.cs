using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordCredentialsActionContract : LiveRemedyActionContract
    {
        public LiveEnterPasswordCredentialsActionContract(string message, bool showSuccessfulCheck)
        {
        }
        public override string Type => "enterPasswordCredentialsAction";
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
