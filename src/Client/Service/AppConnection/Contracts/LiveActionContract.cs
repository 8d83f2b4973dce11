/*
 * Abstract wire contract shared by UI tasks; each subclass supplies Type, which is serialized as
 * "type" next to the id and error fields.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public abstract class LiveActionContract
    {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage;

        [DataMember(Name = "hasError")]
        public bool HasError;

        [DataMember(Name = "isRemedyAction")]
        public bool IsRemedyAction;

        [DataMember(Name = "type")]
        public abstract string Type { get; }

        /// <summary>
        /// Log form only; it leaves out HasError and IsRemedyAction.
        /// </summary>
        public override string ToString()
        {
            return "Id: " + Id + ", ErrorMessage: " + ErrorMessage + ", Type: " + Type;
        }
    }
}
