/*
 * Remedy action for a new client version, carrying an update state and a link; with no constructor
 * declared, Message stays null until it is set.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveNewClientUpdateContract : LiveRemedyActionContract
    {
        public override string Type => "newClientUpdate";
        [DataMember(Name = "updateState")]
        public string UpdateState { get; set; }
        [DataMember(Name = "updateLink")]
        public string UpdateLink { get; set; }
    }
}
