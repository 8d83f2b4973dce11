/*
 * Each call to CreateControlChannelClient first closes the channel the factory opened last, then
 * opens a new communication to ControlChannelUrl and wraps it in a fresh handler and client. The
 * factory keeps only that newest communication, so CleanUp can close it. The site's entitlement
 * token, when there is one, decides the SPA sent with the connection, and a changed
 * ControlChannelUrl takes effect on the next call.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Opens the control channel of one gateway: the channel id is the site name, so the
    /// tunnel driver relays it to the gateway that site is connected to.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteName;
        private readonly string _gatewayName;
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly int _connectionTimeout;
        private ITextMessageCommunication _communication;

        public ControlChannelFactory(int apiVersion, string siteName, string gatewayName, ITextMessageCommunicationFactory tunCommunicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, int connectionTimeout, Uri controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _siteName = siteName;
            _gatewayName = gatewayName;
            _tunCommunicationFactory = tunCommunicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _connectionTimeout = connectionTimeout;
            ControlChannelUrl = controlChannelUrl;
        }

        public Uri ControlChannelUrl { get; set; }

        /// <summary>
        /// Connect failures surface as IOException.
        /// </summary>
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            // This must come first because _communication is overwritten below, so an older
            // channel could not be disposed afterwards.
            CleanUp();
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);
            // Without an entitlement token for the site, GetSpa is not called and the channel
            // opens with a null SPA.
            var spa = entitlementToken != null ? _certificateProvider.GetSpa(entitlementToken) : null;
            // If this throws, _communication stays null because CleanUp already cleared it.
            _communication = _tunCommunicationFactory.CreateTextMessageCommunication(_siteName, ControlChannelUrl, _certificateProvider.CaCertificate, spa, _connectionTimeout, _apiVersion);
            var handler = new ControlChannelHandler(_siteName, _gatewayName, _remedyConsumer, _tokenProvider, _siteStatusProvider);
            // The API version and time-out go to both the transport and the client, so both sides
            // work with the same values.
            return new ControlChannelClient(_communication, handler, _apiVersion, _connectionTimeout);
        }

        /// <summary>
        /// Closes the channel, which also ends the client's reader.
        /// </summary>
        public void CleanUp()
        {
            _communication?.Dispose();
            // Clearing the field makes a repeated CleanUp a no-op.
            _communication = null;
        }
    }
}
