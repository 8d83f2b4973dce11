using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorisation settings: a name and a key. Stored as JSON {"name","key"}.
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        /// <summary>
        /// The settings used when none were pasted or stored: no key, so no knock is sent.
        /// </summary>
        public static SpaConfig BuiltIn()
        {
            return new SpaConfig();
        }

        public SpaConfigWithMode ToSpaConfig()
        {
            return new SpaConfigWithMode(string.IsNullOrEmpty(Key) ? SpaConfigWithMode.Disabled : SpaConfigWithMode.Tcp, Name, Key);
        }
    }
}
