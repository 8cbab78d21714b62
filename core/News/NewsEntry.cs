using System;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.News
{
    /// <summary>One "What's new" entry: a release's notes, or a news item from the site.</summary>
    public sealed class NewsEntry
    {
        /// <summary>What it is about, e.g. "LotR MP Event v1.4.0".</summary>
        [JsonProperty("title")] public string Title { get; set; }

        /// <summary>The notes themselves.</summary>
        [JsonProperty("notes")] public string Notes { get; set; }

        /// <summary>The release it belongs to (the event version for a site item); what <see cref="NewsHistory"/> keys on.</summary>
        [JsonProperty("releaseId")] public string ReleaseId { get; set; }

        /// <summary>When it was first seen (a site item: its date), UTC.</summary>
        [JsonProperty("seenUtc")] public DateTime SeenUtc { get; set; }
    }
}
