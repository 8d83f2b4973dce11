/*
 * Turns a claims token and a public key into a signed VPN certificate string.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
    }
}
