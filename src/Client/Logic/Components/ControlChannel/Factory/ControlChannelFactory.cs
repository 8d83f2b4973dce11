using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class ControlChannelFactory : IControlChannelFactory
    {
        public ControlChannelFactory(int apiVersion, string siteName, string gatewayName, ITextMessageCommunicationFactory tunCommunicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, int connectionTimeout, Uri controlChannelUrl)
        {
            ControlChannelUrl = controlChannelUrl;
        }
        public Uri ControlChannelUrl { get; set; }
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            throw new NotImplementedException();
        }
        public void CleanUp()
        {
            throw new NotImplementedException();
        }
    }
}
