/*
 * Data contract for a status snapshot, serialized under the lower-case names given on each
 * DataMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Answer of the service link's getAppStatus.
    /// </summary>
    [DataContract]
    public class LiveAppStatusContract
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }
        [DataMember(Name = "statusMessage")]
        public string StatusMessage { get; set; }
        [DataMember(Name = "loggedIn")]
        public bool LoggedIn { get; set; }
        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Starts as an empty list, so a fresh instance never has null Tasks unless a caller sets
        /// it to null.
        /// </summary>
        [DataMember(Name = "tasks")]
        public List<object> Tasks { get; set; } = new List<object>();
    }
}
