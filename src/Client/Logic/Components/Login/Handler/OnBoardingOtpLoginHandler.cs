using System;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpLoginHandler : ILoginHandler
    {
        public OnBoardingOtpLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, IFIDO2Communication fido2Communication)
        {
            throw new NotImplementedException();
        }

        public LoginState StateToFixPrerequisites => LoginState.SelectedProvider;
        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false) => throw new NotImplementedException();
        public void CheckPrerequisites() => throw new NotImplementedException();
        public System.Threading.Tasks.Task<LoginHandlerResult> Start(Ui.Types.ErrorMessage errorMessage = null) => throw new NotImplementedException();
        public System.Threading.Tasks.Task<LoginHandlerResult> Process() => throw new NotImplementedException();
        public void Finish(LoginState state) => throw new NotImplementedException();
    }
}
