using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveReasonActionContract : LiveRemedyActionContract
    {
        public LiveReasonActionContract(string message, bool showSuccessfulCheck)
        {
        }
        public override string Type => "reasonAction";
        [DataMember(Name = "reason")]
        public string Reason { get; set; }
    }
}
