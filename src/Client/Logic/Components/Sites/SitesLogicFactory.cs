/*
 * Stores the client-wide services that gateway logic needs. On each Create, it wraps them with the
 * given site status provider and remedy consumer into a GatewayLogicFactory and hands that factory
 * to a new SitesLogic. The constructor only keeps references, and all wiring happens in Create.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _controlChannelCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedClaimsTokenConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(ITextMessageCommunicationFactory controlChannelCommunicationFactory, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedClaimsTokenConsumer, ICertificateProvider certificateProvider)
        {
            _controlChannelCommunicationFactory = controlChannelCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsTokenConsumer = untrustedClaimsTokenConsumer;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// The same siteStatusProvider goes to both SitesLogic and its GatewayLogicFactory, so the
        /// driver events SitesLogic listens to and the gateway logic it creates read one source of
        /// site state.
        /// </summary>
        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            return new SitesLogic(siteStatusProvider, new GatewayLogicFactory(_controlChannelCommunicationFactory, _timeoutSettings, _tokenProvider, _untrustedClaimsTokenConsumer, _certificateProvider, siteStatusProvider, remedyConsumer));
        }
    }
}
