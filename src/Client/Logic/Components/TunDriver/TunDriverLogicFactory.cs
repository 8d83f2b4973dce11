using System;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverLogicFactory
    {
        public TunDriverLogic Create(SiteStatusProvider siteStatusProvider)
        {
            throw new NotImplementedException();
        }
    }
}
