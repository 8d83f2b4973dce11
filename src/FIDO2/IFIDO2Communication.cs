namespace Shared.FIDO2
{
    public interface IFIDO2Communication
    {
    }
}
