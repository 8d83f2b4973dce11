/*
 * Fetches the CA certificate by controller URL and the next CA certificate by claims token, both
 * as strings.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ICaCertificateFetcher
    {
        string GetCaCertificate(ControllerUrl controllerUrl);
        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
