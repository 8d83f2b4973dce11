/*
 * Event signature that hands listeners the new SiteConfig.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdated(SiteConfig siteConfig);
}
