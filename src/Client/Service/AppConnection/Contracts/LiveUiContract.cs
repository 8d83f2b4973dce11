/*
 * Data contract for the full UI state: controller URL, provider and user, status text, services,
 * entitlements, versions, settings, ringfence rules, tunnel state and pending tasks, each under
 * its JSON name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Service.AppConnection.Contracts.Outgoing;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// The whole root model pushed to the UI. Tasks and Services hold objects so the UI side can
    /// read them back without knowing the concrete contract types.
    /// </summary>
    [DataContract]
    public class LiveUiContract
    {
        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl { get; set; }
        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName { get; set; }
        [DataMember(Name = "user")]
        public LiveUserContract User { get; set; }
        [DataMember(Name = "status")]
        public string Status { get; set; }
        [DataMember(Name = "statusMessage")]
        public string StatusMessage { get; set; }
        [DataMember(Name = "services")]
        public List<object> Services { get; set; }
        /// <summary>
        /// Holds the same LiveEntitlementsInfo type as AuthorizationData.UiInfos.
        /// </summary>
        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementsInfo> Entitlements { get; set; }
        [DataMember(Name = "versions")]
        public LiveProductVersionsContract Versions { get; set; }
        [DataMember(Name = "settings")]
        public LiveAppSettingsContract Settings { get; set; }
        /// <summary>
        /// Holds the same rule type as AuthorizationData.RingfenceRules.
        /// </summary>
        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }
        /// <summary>
        /// The property is named after its type but is serialized under the name tunService.
        /// </summary>
        [DataMember(Name = "tunService")]
        public LiveTunServiceContract LiveTunServiceContract { get; set; }
        [DataMember(Name = "hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; set; }
        /// <summary>
        /// Starts empty, as LiveAppStatusContract.Tasks does, while the other lists stay null until
        /// the sender fills them.
        /// </summary>
        [DataMember(Name = "tasks")]
        public List<object> Tasks { get; set; } = new List<object>();
    }
}
