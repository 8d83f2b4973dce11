using System;

namespace Shared.Client.Spa
{
    public class SpaConfig
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public static SpaConfig BuiltIn()
        {
            throw new NotImplementedException();
        }
        public SpaConfigWithMode ToSpaConfig()
        {
            throw new NotImplementedException();
        }
    }
}
