using System.IO;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    /// <summary>
    /// One request as read from a connection. The body is kept as Latin-1 text, one character a
    /// byte, which leaves URL-encoded forms as they were sent.
    /// </summary>
    internal class HttpRequest
    {
        public string Method { get; private set; }
        public string Target { get; private set; }
        public HttpHeaderDictionary Headers { get; private set; }
        public string Body { get; private set; }

        /// <summary>
        /// Null when the request is malformed, ends early or its body is longer than allowed.
        /// </summary>
        internal static HttpRequest Read(Stream stream, int maxBodyLength)
        {
            var reader = new StreamReader(stream, Encoding.Latin1);
            var parts = reader.ReadLine()?.Split(' ');
            if (parts == null || parts.Length != 3)
            {
                return null;
            }

            var headers = new HttpHeaderDictionary();
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            var length = 0;
            if (line == null || headers.TryGetValue("Content-Length", out var value) &&
                (!int.TryParse(value, out length) || length < 0 || length > maxBodyLength))
            {
                return null;
            }

            if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", System.StringComparison.OrdinalIgnoreCase))
            {
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }

            var body = new char[length];
            if (reader.ReadBlock(body, 0, length) < length)
            {
                return null;
            }

            return new HttpRequest { Method = parts[0], Target = parts[1], Headers = headers, Body = new string(body) };
        }
    }
}
