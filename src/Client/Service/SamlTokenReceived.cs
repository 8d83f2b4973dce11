/*
 * Callback type that hands a received SAML token contract to its handler.
 */
namespace Shared.Client.Service
{
    public delegate void SamlTokenReceived(SamlTokenContract token);
}
