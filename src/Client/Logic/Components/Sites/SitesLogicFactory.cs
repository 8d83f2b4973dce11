using System;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogicFactory
    {
        public SitesLogic Create(SiteStatusProvider siteStatusProvider, ActionLifeCycleLogic actionLifeCycleLogic)
        {
            throw new NotImplementedException();
        }
    }
}
