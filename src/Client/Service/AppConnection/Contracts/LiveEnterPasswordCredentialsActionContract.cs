/*
 * Remedy action of type enterPasswordCredentials; the constructor sets the base message and
 * success-check flag, and Password stays null until the UI fills it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordCredentialsActionContract : LiveRemedyActionContract
    {
        public LiveEnterPasswordCredentialsActionContract(string message, bool showSuccessfulCheck) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
        public override string Type => "enterPasswordCredentials";
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
