/*
 * Remedy action asking for a reason; the constructor sets the message and success-check flag, and
 * Reason stays null for the UI to fill.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveReasonActionContract : LiveRemedyActionContract
    {
        public LiveReasonActionContract(string message, bool showSuccessfulCheck) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
        public override string Type => "reason";
        [DataMember(Name = "reason")]
        public string Reason { get; set; }
    }
}
