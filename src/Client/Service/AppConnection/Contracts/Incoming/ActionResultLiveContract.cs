/*
 * Carries the UI's answer to an action: the id of the action it replies to and its result as an
 * untyped object.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts.Incoming
{
    [DataContract]
    public class ActionResultLiveContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "result")]
        public object Result { get; set; }
    }
}
