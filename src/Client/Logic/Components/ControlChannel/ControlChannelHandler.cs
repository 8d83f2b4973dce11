/*
 * Each method takes one decoded gateway message and causes a single effect on a collaborator
 * shared with the rest of the client. The four remedy kinds are forwarded unchanged, token notices
 * log and change state on the token provider, and a removed session queues the gateway as
 * disconnected. No method answers the gateway or touches the channel, and the handler holds no
 * state beyond its constructor arguments.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// What one gateway asks of the client (runs on its control-channel reader thread): remedies
    /// go to the remedy consumer, token notices change the claims-token validity, a removed
    /// session sends the gateway to the tunnel driver as disconnected so it reconnects.
    /// </summary>
    public class ControlChannelHandler : IControlChannelHandler
    {
        private readonly string _siteName;
        private readonly string _gatewayName;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControlChannelHandler(string siteName, string gatewayName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ISiteStatusProvider siteStatusProvider)
        {
            _siteName = siteName;
            _gatewayName = gatewayName;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            _siteStatusProvider = siteStatusProvider;
        }

        public void DisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            // The site and gateway names travel with the remedy so the consumer can tie it to this
            // connection; all four remedy methods pass null as the last argument.
            _remedyConsumer.ConsumeRemedy(_siteName, _gatewayName, remedyDisplayMessage, null);
        }

        public void OtpAuthentication(RemedyOtp remedyOtp)
        {
            _remedyConsumer.ConsumeRemedy(_siteName, _gatewayName, remedyOtp, null);
        }

        public void RenewPassword(RemedyEnterPassword enterPassword)
        {
            _remedyConsumer.ConsumeRemedy(_siteName, _gatewayName, enterPassword, null);
        }

        public void Reason(RemedyReason remedyReason)
        {
            _remedyConsumer.ConsumeRemedy(_siteName, _gatewayName, remedyReason, null);
        }

        public void TokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Gateway '{_gatewayName}' asks to renew claims token [{tokenRenewal.TokenId}].");
            // The token id is only logged, not compared with the current token, so any renewal
            // notice marks the current claims token as NeedsRefresh.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
        }

        public void TokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Gateway '{_gatewayName}' revokes claims token [{tokenRevocation.TokenId}] in {tokenRevocation.SecondsLeft} s.");
            // The revocation time is stored before the state flips to Expiring, so it is already
            // recorded once Expiring can be seen.
            _tokenProvider.SetRevocationTime(tokenRevocation.TokenId, tokenRevocation.SecondsLeft);
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
        }

        public void SessionRemoved(SessionRemoved reason)
        {
            Log.Info($"Gateway '{_gatewayName}' of site '{_siteName}' removed the session: {reason.Reason}");
            _siteStatusProvider.AddDisconnectedSites(new DisconnectedGateway(_siteName, _gatewayName));
        }
    }
}
