/*
 * Asks the user for approval once, unless settings already record it. The action's submit handler
 * saves the approval flag and removes every pending action of the approval contract type from the
 * action center.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserApproval
{
    public class UserApprovalLogic : IUserApprovalLogic
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ISettingsManager _settingsManager;
        private UserApprovalAction _action;

        public UserApprovalLogic(IActionCenterProvider actionCenterProvider, ISettingsManager settingsManager)
        {
            _actionCenterProvider = actionCenterProvider;
            _settingsManager = settingsManager;
        }

        public void ShowUserApprovalIfNeeded()
        {
            if (_settingsManager.HasUserApproval)
            {
                return;
            }

            Log.Info("Asking for user approval");
            _action = new UserApprovalAction();
            // Runs from Submit through the UserInputReceived transition. Removing by type also
            // clears approval actions left by earlier calls, since each call without saved
            // approval queues a new one.
            _action.OnUserInput += () =>
            {
                Log.Info("Saving user approval");
                _settingsManager.HasUserApproval = true;
                _actionCenterProvider.RemoveRequestWithType(_action.CreateContract().Type);
            };
            _actionCenterProvider.RequestNewInput(_action);
        }
    }
}
