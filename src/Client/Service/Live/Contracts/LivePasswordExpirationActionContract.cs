/*
 * Remedy task contract of type "passwordExpiration". It adds the expiration timestamp, kept as a
 * string, to the message passed on to the base.
 */
using System.Runtime.Serialization;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Service.Live.Contracts
{
    [DataContract]
    public class LivePasswordExpirationActionContract : LiveRemedyActionContract
    {
        public override string Type => "passwordExpiration";

        [DataMember(Name = "expirationTimestamp")]
        public string ExpirationTimestamp { get; set; }

        public LivePasswordExpirationActionContract(string message, string expirationTimestamp) : base(message)
        {
            ExpirationTimestamp = expirationTimestamp;
        }
    }
}
