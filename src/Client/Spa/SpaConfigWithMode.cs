using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// SPA settings as the tunnel side uses them; Mode is never null.
    /// </summary>
    [DataContract]
    public class SpaConfigWithMode
    {
        public const string Tcp = "TCP";
        public const string Disabled = "Disabled";

        public SpaConfigWithMode(string mode, string name, string key)
        {
            Mode = mode ?? Disabled;
            Name = name;
            Key = key;
        }

        [DataMember(Name = "mode")]
        public string Mode { get; private set; }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "key")]
        public string Key { get; private set; }
    }
}
