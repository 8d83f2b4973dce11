/*
 * One entry of the list DownloadScripts returns for the requested names; Checksum comes with the
 * file, and nothing here compares it with Content.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A downloaded device script; Content is base64.
    /// </summary>
    [DataContract]
    public class DeviceScriptFileContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "content")]
        public string Content { get; set; }
        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }
    }
}
