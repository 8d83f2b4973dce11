using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Tunnel driver state: the driver sends it in its "settings" message and the UI sees it as
    /// "tunService".
    /// </summary>
    [DataContract]
    public class LiveTunServiceContract
    {
        [DataMember(Name = "connected")]
        public bool Connected { get; set; }
        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; }
    }
}
