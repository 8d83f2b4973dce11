using System;
using System.Collections.Generic;

namespace Shared.Http.Header
{
    /// <summary>
    /// Header names compare without regard to case.
    /// </summary>
    public class HttpHeaderDictionary : Dictionary<string, string>
    {
        public HttpHeaderDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
