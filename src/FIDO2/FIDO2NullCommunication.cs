namespace Shared.FIDO2
{
    public class FIDO2NullCommunication : IFIDO2Communication
    {
    }
}
