using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Data signed with a client certificate's key: Signature is base64 RSA-SHA256 (PKCS#1 v1.5)
    /// over the UTF-8 bytes of Data, Certificate the signer's PEM.
    /// </summary>
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "data")]
        public string Data { get; set; }
        [DataMember(Name = "signature")]
        public string Signature { get; set; }
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
