using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class SamlLoginHandler : ILoginHandler
    {
        public SamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, LoginData loginData)
        {
            throw new NotImplementedException();
        }

        public LoginState StateToFixPrerequisites => LoginState.IdentityProvider;
        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false) => throw new NotImplementedException();
        public void CheckPrerequisites() => throw new NotImplementedException();
        public System.Threading.Tasks.Task<LoginHandlerResult> Start(Ui.Types.ErrorMessage errorMessage = null) => throw new NotImplementedException();
        public System.Threading.Tasks.Task<LoginHandlerResult> Process() => throw new NotImplementedException();
        public void Finish(LoginState state) => throw new NotImplementedException();
    }
}
