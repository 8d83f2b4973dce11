/*
 * Remedy action of type messageOfTheDay; the constructor passes the text on as the base message.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveMotdActionContract : LiveRemedyActionContract
    {
        public LiveMotdActionContract(string message) : base(message)
        {
        }
        public override string Type => "messageOfTheDay";
    }
}
