/*
 * Abstract base for remedy actions. Both constructors set the inherited IsRemedyAction flag, and
 * the shared fields carry a message, a changed flag, a processing flag and whether to show a
 * success check.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public abstract class LiveRemedyActionContract : LiveActionContract
    {
        protected LiveRemedyActionContract()
        {
            IsRemedyAction = true;
        }
        /// <summary>
        /// Chains to the parameterless constructor so that IsRemedyAction is set for every action
        /// built with a message too.
        /// </summary>
        protected LiveRemedyActionContract(string message) : this()
        {
            Message = message;
        }
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "changed")]
        public bool Changed { get; set; }
        [DataMember(Name = "processing")]
        public bool Processing { get; set; }
        [DataMember(Name = "showSuccessfulCheck")]
        public bool ShowSuccessfulCheck { get; set; }
    }
}
