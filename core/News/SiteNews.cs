using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lotr.Updater.Core.News
{
    /// <summary>The site's news as "What's new" shows it. Display only: what gets installed is checked against the signed release.</summary>
    public static class SiteNews
    {
        /// <summary>
        /// The newest item about <paramref name="eventVersion"/>, or null. Versions match as written,
        /// ignoring case and a leading "v" ("v1.4.0" is "1.4.0", but not "1.4" nor "1.4.0-beta").
        /// </summary>
        public static SiteNewsItem For(List<SiteNewsItem> items, string eventVersion)
        {
            var want = Normal(eventVersion);
            if (items == null || want.Length == 0) return null;
            return Newest(items).FirstOrDefault(i => string.Equals(Normal(i.Version), want, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The heading of <paramref name="item"/>; its version when it has no title.</summary>
        public static string Heading(SiteNewsItem item)
            => !string.IsNullOrWhiteSpace(item.Title) ? item.Title : "News for version " + Normal(item.Version);

        /// <summary>The text of <paramref name="item"/>.</summary>
        public static string Body(SiteNewsItem item) => item.Body ?? "";

        /// <summary>At most <paramref name="max"/> items older than <paramref name="current"/>, newest first.</summary>
        public static List<NewsEntry> Previous(List<SiteNewsItem> items, SiteNewsItem current, int max)
        {
            if (items == null) return new List<NewsEntry>();
            var ordered = Newest(items).ToList();
            // Only what came before the current item; an item not in the list leaves them all.
            return ordered.Skip(ordered.IndexOf(current) + 1)
                .Take(Math.Max(0, max))
                .Select(i => new NewsEntry { Title = Heading(i), Notes = Body(i), ReleaseId = i.Version, SeenUtc = Date(i) ?? default(DateTime) })
                .ToList();
        }

        // Newest first by date; items without a readable date go last, in the site's order.
        private static IEnumerable<SiteNewsItem> Newest(List<SiteNewsItem> items)
            => items.Where(i => i != null).OrderByDescending(i => Date(i) ?? DateTime.MinValue);

        private static DateTime? Date(SiteNewsItem i)
            => DateTime.TryParse(i.Date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;

        private static string Normal(string v)
        {
            v = (v ?? "").Trim();
            return v.Length > 1 && (v[0] == 'v' || v[0] == 'V') && char.IsDigit(v[1]) ? v.Substring(1) : v;
        }
    }
}
