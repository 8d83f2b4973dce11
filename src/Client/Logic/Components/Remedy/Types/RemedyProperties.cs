using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Remedy.Types
{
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
