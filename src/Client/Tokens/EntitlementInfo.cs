/*
 * Addresses from the entitlement claim; EntitlementToken uses an empty instance when that claim is
 * missing.
 */
namespace Shared.Client.Tokens
{
    public class EntitlementInfo
    {
        public string AllocatedIpv4 { get; set; }
        public string AllocatedIpv6 { get; set; }
    }
}
