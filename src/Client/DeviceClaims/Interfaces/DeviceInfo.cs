using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// The device as the controller sees it at sign-in. DeviceId must stay the same across runs:
    /// it is part of the on-boarding cookie key.
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }
        [DataMember(Name = "hostname")]
        public string Hostname { get; set; }
    }
}
