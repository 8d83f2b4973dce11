namespace Shared.FIDO2
{
    /// <summary>
    /// Used where no authenticator can be reached: reports itself unavailable.
    /// </summary>
    public class FIDO2NullCommunication : IFIDO2Communication
    {
        public bool IsAvailable => false;
    }
}
