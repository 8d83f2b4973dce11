/*
 * Version data for the UI; it carries only the client version string.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts.Outgoing
{
    [DataContract]
    public class LiveProductVersionsContract
    {
        [DataMember(Name = "client")]
        public string Client { get; set; }
    }
}
