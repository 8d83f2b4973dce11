using System;
using System.Buffers.Text;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads the payload of a compact JWT (header.payload.signature). The signature is not checked
    /// here; gateways and the controller do that.
    /// </summary>
    internal static class JwtPayload
    {
        public static JObject Decode(string token)
        {
            var parts = token?.Split('.');
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                throw new ArgumentException("The token is malformed.", e);
            }
        }

        /// <summary>
        /// A NumericDate claim as UTC; a missing claim gives fallback.
        /// </summary>
        public static DateTime Time(JObject payload, string claim, DateTime fallback)
        {
            var value = payload[claim];
            return value == null ? fallback : DateTimeOffset.FromUnixTimeSeconds((long)value).UtcDateTime;
        }
    }
}
