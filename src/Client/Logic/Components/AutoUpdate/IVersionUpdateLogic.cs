/*
 * Contract for triggering, confirming, starting and post-checking a version update from a URL.
 */
namespace Shared.Client.Logic.Components.AutoUpdate
{
    public interface IVersionUpdateLogic
    {
        bool TriggerVersionUpdate(string url);
        bool HasPendingVersionUpdate();
        void ConfirmVersionUpdate();
        bool StartUpdating();
        void CheckPostUpgrade();
    }
}
