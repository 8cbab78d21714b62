using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.Net
{
    /// <summary>
    /// The release server's notice (notice.json), put up while updates are paused, for instance
    /// during a battle: what to tell the player, until when, and maybe where to get the mod meanwhile.
    /// </summary>
    public sealed class ServerNotice
    {
        /// <summary>The notice's heading, e.g. "Battle in progress".</summary>
        [JsonProperty("title")] public string Title { get; set; }

        /// <summary>The text shown under the heading.</summary>
        [JsonProperty("message")] public string Message { get; set; }

        /// <summary>When the pause ends (UTC), or null when the server gives no end.</summary>
        [JsonProperty("untilUtc")] public DateTime? UntilUtc { get; set; }

        /// <summary>A page where the mod can be had while the pause lasts, or null. Open it only through <see cref="SafeLink"/>.</summary>
        [JsonProperty("installUrl")] public string InstallUrl { get; set; }

        /// <summary>A sentence with the end of the pause on the player's clock, or null when there is no end.</summary>
        public string UntilText()
        {
            if (!UntilUtc.HasValue) return null;
            var local = DateTime.SpecifyKind(UntilUtc.Value, DateTimeKind.Utc).ToLocalTime();
            var gb = CultureInfo.GetCultureInfo("en-GB");
            return "Expected to end on " + local.ToString("dddd d MMMM", gb) + " at " + local.ToString("HH:mm", gb) + " (your clock).";
        }

        /// <summary>
        /// <paramref name="url"/> when it is safe to hand to the browser, else null: an absolute https
        /// link, or a link under the release server's own <paramref name="baseUrl"/> (a dev server is
        /// plain http). Other schemes (javascript:, file:, data:, …), plain http elsewhere, links
        /// carrying a user name and anything malformed are refused.
        /// </summary>
        public static string SafeLink(string url, string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return null;
            // "https://drive.google.com@evil.example/" shows a trusted name but goes elsewhere.
            if (!string.IsNullOrEmpty(u.UserInfo)) return null;
            if (u.Scheme == Uri.UriSchemeHttps) return u.AbsoluteUri;
            if (u.Scheme == Uri.UriSchemeHttp && IsUnder(u, baseUrl)) return u.AbsoluteUri;
            return null;
        }

        private static bool IsUnder(Uri u, string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(new ServerEndpoints(baseUrl).Base, UriKind.Absolute, out var b)) return false;
            return string.Equals(u.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                && u.Port == b.Port
                && u.AbsolutePath.StartsWith(b.AbsolutePath, StringComparison.Ordinal);
        }
    }
}
