using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveEnterPasswordSamlActionContract : LiveRemedyActionContract
    {
        public LiveEnterPasswordSamlActionContract(string name, string message, bool showSuccessfulCheck)
        {
        }
        public override string Type => "enterPasswordSamlAction";
    }
}
