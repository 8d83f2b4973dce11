/*
 * Remedy action that only shows a message; the constructor passes the text on to the base class.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveDisplayMesssageActionContract : LiveRemedyActionContract
    {
        public LiveDisplayMesssageActionContract(string message) : base(message)
        {
        }
        public override string Type => "displayMessage";
    }
}
