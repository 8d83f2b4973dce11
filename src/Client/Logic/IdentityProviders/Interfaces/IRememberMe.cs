namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    /// <summary>
    /// A provider whose sign-in data can be remembered for the next start.
    /// </summary>
    public interface IRememberMe
    {
        bool RememberMe { get; }

        void SetRememberMe(bool rememberMe);
    }
}
