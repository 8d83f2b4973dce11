using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public abstract class LiveSystemInformationContract : LiveRemedyActionContract
    {
    }
}
