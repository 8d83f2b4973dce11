/*
 * Marks a login action whose contract is a LiveLoginContract as an IAuthenticationsAction; it adds
 * no members.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction<TContract> : LoginAction<TContract>, IAuthenticationsAction
        where TContract : LiveLoginContract
    {
    }
}
