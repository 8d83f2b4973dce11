using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// A snapshot of every site's status, keyed by site name; a new one is assigned per update.
    /// </summary>
    public class Sites
    {
        public Dictionary<string, SiteStatus> Statuses { get; set; } = new Dictionary<string, SiteStatus>();
    }
}
