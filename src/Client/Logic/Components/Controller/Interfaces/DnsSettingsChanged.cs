/*
 * Delegate type with no parameters for DNS-settings change notifications.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public delegate void DnsSettingsChanged();
}
