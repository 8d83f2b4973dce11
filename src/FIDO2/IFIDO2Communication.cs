namespace Shared.FIDO2
{
    /// <summary>
    /// Access to a FIDO2 authenticator.
    /// </summary>
    public interface IFIDO2Communication
    {
        bool IsAvailable { get; }
    }
}
