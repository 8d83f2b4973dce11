/*
 * Holds the services shared by every wizard run and builds a new LoginLogic for each sign-in. The
 * run's own LoginData, auto sign-in choice and address are passed to the LoginLogic it creates.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogicFactory
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;

        public LoginLogicFactory(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager, ISecureStorage secureStorage, ICertificateProvider certificateProvider,
            ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
        {
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// mimeUrl becomes LoginLogic's provided controller URL, which the ControllerUrl step
        /// receives on its first pass only; null provides none.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, string mimeUrl)
        {
            return new LoginLogic(loginData, shouldAutoLogin, mimeUrl, _actionCenter, _controllerLoginApi,
                _settingsManager, _secureStorage, _certificateProvider, _providerHandlerFactory, _fido2Communication);
        }
    }
}
