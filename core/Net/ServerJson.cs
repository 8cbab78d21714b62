using Newtonsoft.Json;

namespace Lotr.Updater.Core.Net
{
    /// <summary>How the updater reads the small JSON documents the release server answers with.</summary>
    internal static class ServerJson
    {
        // DateTimes are always taken as UTC: a time with an offset is converted, and a time without
        // one counts as UTC, never as the player's local time. String properties (ScannedAt,
        // ExpiresAt, …) keep the text as the server wrote it.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        /// <summary>Reads <paramref name="json"/> as <typeparamref name="T"/>; throws <see cref="JsonException"/> on bad JSON.</summary>
        public static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
