/*
 * Holds what the controller's authorisation yields: entitlement tokens, UI entitlement infos,
 * ringfence rules, message of the day, update URL and a tamper-proofing flag; TokenProvider reads
 * Tokens.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Tokens
{
    public class AuthorizationData
    {
        public List<EntitlementToken> Tokens { get; set; }
        public List<LiveEntitlementsInfo> UiInfos { get; set; }
        public List<RingfenceRuleContract> RingfenceRules { get; set; }
        public string MessageOfTheDay { get; set; }
        public string ClientUpdateUrl { get; set; }
        public bool TamperProofing { get; set; }
    }
}
