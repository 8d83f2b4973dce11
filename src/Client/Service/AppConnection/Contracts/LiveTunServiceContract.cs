using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveTunServiceContract
    {
        [DataMember(Name = "connected")]
        public bool Connected { get; set; }
    }
}
