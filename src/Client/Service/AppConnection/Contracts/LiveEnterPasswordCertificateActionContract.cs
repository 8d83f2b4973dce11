/*
 * Remedy action of type enterPasswordCertificate that adds no fields; the constructor sets the
 * base message and success-check flag.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordCertificateActionContract : LiveRemedyActionContract
    {
        public LiveEnterPasswordCertificateActionContract(string message, bool showSuccessfulCheck) : base(message)
        {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
        public override string Type => "enterPasswordCertificate";
    }
}
