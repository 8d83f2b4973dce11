using System;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        public static Uri NormalizedControllerUrl(string controllerUrl)
        {
            throw new NotImplementedException();
        }
        public static Uri NormalizedControllerUrl(string controllerUrl, out string spaConfig)
        {
            throw new NotImplementedException();
        }
        public static string UserifyControllerUrl(Uri controllerUrl)
        {
            throw new NotImplementedException();
        }
        public static string UserifyControllerUrl(string controllerUrl)
        {
            throw new NotImplementedException();
        }
        public static UrlConfig ParseUrlConfig(string urlConfig)
        {
            throw new NotImplementedException();
        }
        public static string GetUrlConfig(Uri controllerUrl)
        {
            throw new NotImplementedException();
        }
        public static string GetLeftSpaPart(string spaKey)
        {
            throw new NotImplementedException();
        }
    }
}
