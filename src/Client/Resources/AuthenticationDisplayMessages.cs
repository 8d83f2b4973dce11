namespace Shared.Client.Resources
{
    /// <summary>
    /// Texts a sign-in method shows for its own failures.
    /// </summary>
    public class AuthenticationDisplayMessages
    {
        public AuthenticationDisplayMessages(string authenticationFailed)
        {
            AuthenticationFailed = authenticationFailed;
        }

        public string AuthenticationFailed { get; }
    }
}
