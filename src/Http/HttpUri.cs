using System;

namespace Shared.Http
{
    public class HttpUri
    {
        public string Uri { get; set; }
    }
}
