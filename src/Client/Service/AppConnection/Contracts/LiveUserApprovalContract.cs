using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// First-run approval task; any answer approves.
    /// </summary>
    [DataContract]
    public class LiveUserApprovalContract : LiveActionContract
    {
        public override string Type => "userApproval";
    }
}
