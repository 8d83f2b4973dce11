using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    /// <summary>
    /// What a remedy is for: the claim the controller adds on success and the provider that
    /// checks the answer. Arrives from the gateway as "remedyProperties".
    /// </summary>
    [DataContract]
    public class RemedyProperties
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        public override string ToString()
        {
            return $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}";
        }
    }
}
