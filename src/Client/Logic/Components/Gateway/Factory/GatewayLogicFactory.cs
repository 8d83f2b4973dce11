/*
 * Builds the per-gateway connection logic for one named gateway of one named site, using the
 * entitlement tokens held by the token provider. CreateGatewayLogic finds the site's entitlement
 * token by name, then the gateway entry inside it by name. It returns null when either is missing
 * or no authorization data exists. On a match it builds a ControlChannelFactory from the site's
 * API version, the gateway's control-channel URL and the shared services held here, and hands it
 * to a new GatewayLogic.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public GatewayLogicFactory(ITextMessageCommunicationFactory tunCommunicationFactory, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _certificateProvider = certificateProvider;
        }

        public IGatewayLogic CreateGatewayLogic(int protocolVersion, string siteName, string gatewayName)
        {
            EntitlementToken entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find((token) => token.SiteInfo.Name == siteName);
            GatewayInfo gatewayInfo = entitlementToken?.SiteInfo.Gateways.Find((gateway) => gateway.Name == gatewayName);
            // Both null-conditional chains collapse into this one check, which covers missing
            // authorization data, an unknown site and an unknown gateway; past it entitlementToken
            // is non-null, because gatewayInfo was taken from it.
            if (gatewayInfo == null)
            {
                return null;
            }

            ControlChannelFactory controlChannelFactory = new ControlChannelFactory(entitlementToken.SiteInfo.ApiVersion, siteName, gatewayName, _tunCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, _certificateProvider, _timeoutSettings.ConnectionTimeout, gatewayInfo.ControlChannelUrl);
            // Keeping this per instance means the backoff built up by one gateway's failures never
            // delays another gateway's retries.
            TimeoutIncreasing gatewayReconnectTimeout = TimeoutSettings.CreateBackoffTimeout(); // New incremental timeout object for each gateway

            return new GatewayLogic(siteName, gatewayName, controlChannelFactory, _tokenProvider, _untrustedTokenConsumer, gatewayReconnectTimeout);
        }
    }
}
