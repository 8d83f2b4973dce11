/*
 * Composes the client's business logic. CreateBusinessLogic builds one token provider, certificate
 * provider, untrusted-claims handler, controller API and provider-handler factory. It passes those
 * same instances to every sub-logic factory that takes them, so all of them work on the same
 * tokens and certificates. Configuration and settings come from the AppConfiguration given to the
 * constructor.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Builds the business logic with one of each shared object. The ActionCenter it uses is the
    /// one the listeners must be given.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfiguration;
        private readonly ITextCommunicationFactory _tunCommunicationFactory;

        public LogicFactory(AppConfiguration appConfiguration, ITextCommunicationFactory tunCommunicationFactory)
        {
            _appConfiguration = appConfiguration;
            _tunCommunicationFactory = tunCommunicationFactory;
        }

        /// <summary>
        /// This is created once per factory. Each call to CreateBusinessLogic builds new tokens and
        /// APIs but shares this same ActionCenter.
        /// </summary>
        public ActionCenter ActionCenter { get; } = new ActionCenter();

        public BusinessLogic CreateBusinessLogic(bool waitForReady)
        {
            var config = _appConfiguration;
            var settings = config.SettingsManager;
            var storage = config.SecureStorage;
            // The timeout settings are read once per call: the connection timeout goes to the
            // controller API, and the whole object goes to the tunnel-driver and sites factories.
            var timeouts = settings.TimeoutSettings;
            var tokenProvider = new TokenProvider();
            // The order follows the dependencies. The certificate provider needs the token
            // provider, and the controller API needs both of them plus the claims handler.
            var certificateProvider = new CertificateProvider(storage, tokenProvider);
            var untrustedClaimsHandler = new UntrustedClaimsHandler(config.SystemInformationProvider, config.DemandClaimProvider, config.DeviceScriptHandler);
            var controllerApi = new ControllerApi(storage, certificateProvider, tokenProvider, untrustedClaimsHandler, timeouts.ConnectionTimeout);
            // The login API wraps the controller API and reuses the same certificate provider,
            // storage and token provider.
            var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, storage, tokenProvider);
            var providerHandlerFactory = new ProviderHandlerFactory();

            // waitForReady is only passed through to BusinessLogic.
            return new BusinessLogic(
                new LoginLogicFactory(ActionCenter, controllerLoginApi, settings, storage, certificateProvider, providerHandlerFactory, config.FIDO2Communication),
                new TunDriverLogicFactory(_tunCommunicationFactory, timeouts),
                new RemedyLogicFactory(ActionCenter, controllerApi, untrustedClaimsHandler, providerHandlerFactory),
                new ControllerLogicFactory(settings, controllerApi, ActionCenter, providerHandlerFactory, tokenProvider, certificateProvider),
                new SitesLogicFactory(_tunCommunicationFactory, timeouts, tokenProvider, untrustedClaimsHandler, certificateProvider),
                new SiteStatusProviderFactory(tokenProvider, certificateProvider, controllerApi, untrustedClaimsHandler),
                new ClientIdleLogicFactory(config.SystemInformationProvider, controllerApi),
                config,
                new UserApprovalLogic(ActionCenter, settings),
                new VersionUpdateLogic(ActionCenter, settings, new FileSystemDownloader()),
                tokenProvider,
                ActionCenter,
                certificateProvider,
                config.SystemInformationProvider,
                waitForReady);
        }
    }
}
