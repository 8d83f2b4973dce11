/*
 * Remedy action of type enterPasswordSaml that carries a Name besides the base message; the
 * constructor sets Name, the message and whether to show a success check.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordSamlActionContract : LiveRemedyActionContract
    {
        public LiveEnterPasswordSamlActionContract(string name, string message, bool showSuccessfulCheck) : base(message)
        {
            Name = name;
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
        public override string Type => "enterPasswordSaml";
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
