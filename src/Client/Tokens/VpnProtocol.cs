namespace Shared.Client.Tokens
{
    /// <summary>
    /// Written lower-case into the site config ("tls", "dtls").
    /// </summary>
    public enum VpnProtocol
    {
        Tls,
        Dtls
    }
}
