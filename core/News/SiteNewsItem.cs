using Newtonsoft.Json;

namespace Lotr.Updater.Core.News
{
    /// <summary>One news item of the event's site (the Chronicles), from the site hub.</summary>
    public sealed class SiteNewsItem
    {
        /// <summary>Its heading.</summary>
        [JsonProperty("title")] public string Title { get; set; }

        /// <summary>The event version it is about, e.g. "v1.4.0", or null.</summary>
        [JsonProperty("version")] public string Version { get; set; }

        /// <summary>Its text.</summary>
        [JsonProperty("body")] public string Body { get; set; }

        /// <summary>When it was published, as the site wrote it (round-trip), or null.</summary>
        [JsonProperty("date")] public string Date { get; set; }
    }
}
