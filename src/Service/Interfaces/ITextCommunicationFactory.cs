using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// The tunnel driver link: channel "tun" for the driver itself, a site name for that site's
    /// gateway control channel relayed by the driver.
    /// </summary>
    public interface ITextCommunicationFactory : ITextMessageCommunicationFactory
    {
    }
}
