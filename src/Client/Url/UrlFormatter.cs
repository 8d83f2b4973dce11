using System;
using System.Buffers.Text;
using System.Text;
using Newtonsoft.Json;

namespace Shared.Client.Url
{
    /// <summary>
    /// Turns typed controller addresses into https://host[:port] and back into their short form,
    /// and reads the settings a pasted address may carry in its path.
    /// </summary>
    public static class UrlFormatter
    {
        public static Uri NormalizedControllerUrl(string controllerUrl)
        {
            return NormalizedControllerUrl(controllerUrl, out _);
        }

        /// <summary>
        /// Null for an address without a valid host (a bare IPv6 address needs brackets).
        /// spaConfig is the raw path after the host, or null.
        /// </summary>
        public static Uri NormalizedControllerUrl(string controllerUrl, out string spaConfig)
        {
            spaConfig = null;
            if (string.IsNullOrWhiteSpace(controllerUrl))
            {
                return null;
            }

            var text = controllerUrl.Trim();
            var scheme = text.IndexOf("://", StringComparison.Ordinal);
            text = scheme >= 0 ? text.Substring(scheme + 3) : text;
            var slash = text.IndexOf('/');
            var authority = slash >= 0 ? text.Substring(0, slash) : text;
            if (slash >= 0 && slash + 1 < text.Length)
            {
                spaConfig = text.Substring(slash + 1).TrimEnd('/');
            }

            if (authority.Length == 0 || !Uri.TryCreate("https://" + authority, UriKind.Absolute, out var uri)
                || uri.HostNameType == UriHostNameType.Unknown || uri.PathAndQuery != "/" || !string.IsNullOrEmpty(uri.UserInfo))
            {
                spaConfig = null;
                return null;
            }

            return new Uri(uri.GetLeftPart(UriPartial.Authority));
        }

        public static string UserifyControllerUrl(Uri controllerUrl)
        {
            return controllerUrl == null ? null : UserifyControllerUrl(controllerUrl.ToString());
        }

        /// <summary>
        /// The address without scheme and trailing slash.
        /// </summary>
        public static string UserifyControllerUrl(string controllerUrl)
        {
            if (controllerUrl == null)
            {
                return null;
            }

            var scheme = controllerUrl.IndexOf("://", StringComparison.Ordinal);
            return (scheme >= 0 ? controllerUrl.Substring(scheme + 3) : controllerUrl).TrimEnd('/');
        }

        /// <summary>
        /// Null when the text is not a URL config.
        /// </summary>
        public static UrlConfig ParseUrlConfig(string urlConfig)
        {
            try
            {
                var config = JsonConvert.DeserializeObject<UrlConfig>(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(urlConfig)));
                if (config?.CaFingerprint != null)
                {
                    config.CaFingerprint = config.CaFingerprint.Replace(":", "").Replace(" ", "").ToUpperInvariant();
                }
                return config;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The config part (path) of an address, or null.
        /// </summary>
        public static string GetUrlConfig(Uri controllerUrl)
        {
            var path = controllerUrl?.AbsolutePath.Trim('/');
            return string.IsNullOrEmpty(path) ? null : path;
        }

        /// <summary>
        /// The first four characters of a key, shown in place of the whole key.
        /// </summary>
        public static string GetLeftSpaPart(string spaKey)
        {
            return spaKey == null || spaKey.Length < 4 ? "" : spaKey.Substring(0, 4);
        }
    }
}
