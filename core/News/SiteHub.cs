using System.Collections.Generic;
using Lotr.Updater.Core.Schedule;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.News
{
    /// <summary>The site hub (site/hub.json): the site's news and its next battle dates in one document.</summary>
    public sealed class SiteHub
    {
        /// <summary>The news items; never null.</summary>
        [JsonProperty("news")] public List<SiteNewsItem> News { get; set; } = new List<SiteNewsItem>();

        /// <summary>The announced battle dates; never null (empty when the site gives none).</summary>
        [JsonProperty("musters")] public List<Muster> Musters { get; set; } = new List<Muster>();
    }
}
