namespace Shared.Client.Service
{
    public interface IServiceListenerFactory
    {
        /// <summary>
        /// A new, not yet started listener on every call.
        /// </summary>
        IServiceListener CreateServiceListener();
    }
}
