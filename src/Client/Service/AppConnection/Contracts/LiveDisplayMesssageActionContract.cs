using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveDisplayMesssageActionContract : LiveRemedyActionContract
    {
        public LiveDisplayMesssageActionContract(string message)
        {
        }
        public override string Type => "displayMesssageAction";
    }
}
