/*
 * Login step for choosing a client certificate: the UI gets a list of certificate entries and an
 * index into that list.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveCertificateContract : LiveLoginContract
    {
        public override string Type => "certificate";
        [DataMember(Name = "selectedCertificateIndex")]
        public int SelectedCertificateIndex { get; set; }
        [DataMember(Name = "certificates")]
        public string[] Certificates { get; set; }
    }
}
