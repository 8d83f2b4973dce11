/*
 * Contract of one login wizard step. StateToFixPrerequisites names where the wizard goes when
 * CheckPrerequisites throws, and Finish ends the step with its next LoginState.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public interface ILoginHandler
    {
        LoginState StateToFixPrerequisites { get; }
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);
        void CheckPrerequisites();
        Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null);
        Task<LoginHandlerResult> Process();
        void Finish(LoginState state);
    }
}
