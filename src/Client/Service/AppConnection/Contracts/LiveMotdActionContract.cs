using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveMotdActionContract : LiveRemedyActionContract
    {
        public LiveMotdActionContract(string message)
        {
        }
        public override string Type => "motdAction";
    }
}
