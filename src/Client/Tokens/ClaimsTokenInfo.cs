/*
 * Decoded fields of a claims token. When the claims are missing, ClaimsToken sets IssuedUtc to
 * DateTime.MinValue and ExpiresUtc to DateTime.MaxValue.
 */
using System;

namespace Shared.Client.Tokens
{
    public class ClaimsTokenInfo
    {
        public string TokenId { get; set; }
        public string DistinguishedName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }

        public override string ToString()
        {
            // The u format prints the expiry as a sortable universal time ending in Z.
            return $"id '{TokenId}', dn '{DistinguishedName}', user '{Username}', expires {ExpiresUtc:u}";
        }
    }
}
