using Shared.Client.Spa;

namespace Shared.Client.Url
{
    public class UrlConfig
    {
        public SpaConfig Spa { get; set; }
        public string CaFingerprint { get; set; }
    }
}
