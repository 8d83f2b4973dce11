using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    public enum LoginState
    {
        ControllerUrl,
        IdentityProvider,
        SelectedProvider,
        TrustCertificate,
        NeedsProcessing,
    }
}
