using System;
using System.IO;
using System.Net;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        /// <summary>
        /// Resolves a host name, waiting at most timeout seconds. A resolver failure arrives as an
        /// AggregateException around a SocketException.
        /// </summary>
        public static void Resolve(string host, int timeout, out IPHostEntry hostEntry)
        {
            var lookup = Dns.GetHostEntryAsync(host);
            if (!lookup.Wait(TimeSpan.FromSeconds(timeout)))
            {
                throw new IOException($"Lookup of '{host}' timed out.");
            }

            hostEntry = lookup.Result;
        }
    }
}
