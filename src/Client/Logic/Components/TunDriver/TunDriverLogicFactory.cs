/*
 * Creates TunDriverLogic instances that share one communication factory and reads the connection
 * timeout from TimeoutSettings on each Create.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _tunCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;

        public TunDriverLogicFactory(ITextMessageCommunicationFactory tunCommunicationFactory, TimeoutSettings timeoutSettings)
        {
            _tunCommunicationFactory = tunCommunicationFactory;
            _timeoutSettings = timeoutSettings;
        }

        public TunDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            // ConnectionTimeout is read here on every call, so a changed setting applies to the
            // next instance built.
            return new TunDriverLogic(siteStatusProvider, _tunCommunicationFactory, _timeoutSettings.ConnectionTimeout);
        }
    }
}
