/*
 * Username and password pair; the constructor sets both, and both stay settable afterwards.
 */
namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; set; }
        public string Password { get; set; }
    }
}
