namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    public interface IRememberMe
    {
        void SetRememberMe(bool rememberMe);
    }
}
