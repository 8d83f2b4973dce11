/*
 * Callback signature that receives the new status message string.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void StatusMessageUpdatedDelegate(string statusMessage);
}
