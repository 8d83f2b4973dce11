/*
 * Remedy action of type systemInformation with no extra fields; LiveOtpInformationContract builds
 * on it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveSystemInformationContract : LiveRemedyActionContract
    {
        public override string Type => "systemInformation";
    }
}
