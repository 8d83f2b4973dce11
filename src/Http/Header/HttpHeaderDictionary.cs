using System;

namespace Shared.Http.Header
{
    public class HttpHeaderDictionary
    {
        public void Add(string name, string value)
        {
            throw new NotImplementedException();
        }
    }
}
