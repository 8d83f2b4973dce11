namespace Shared.Client.Tokens
{
    public class SecureCertificate
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
