/*
 * The signed-in user as shown to the UI, reduced to a name.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts.Outgoing
{
    [DataContract]
    public class LiveUserContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
