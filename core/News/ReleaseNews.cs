using System;
using System.Linq;
using Lotr.Updater.Core.Net;
using LotR.Releases.Model;

namespace Lotr.Updater.Core.News
{
    /// <summary>The release notes of a signed manifest, as the News page and "What's new" show them.</summary>
    public static class ReleaseNews
    {
        /// <summary>The team's page with the full notes (the Chronicles) on the release server's site, or null when <paramref name="baseUrl"/> is not an http(s) address.</summary>
        public static string ChroniclesUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            return new ServerEndpoints(baseUrl).Chronicles;
        }

        /// <summary>The notes of <paramref name="m"/> in <paramref name="lang"/> (else English, else any), or null for no manifest.</summary>
        public static NewsEntry FromManifest(ReleaseManifest m, string lang)
        {
            if (m == null) return null;
            // The event module names the release for players; a release without one goes by its id.
            var main = m.Modules?.FirstOrDefault(x => x.Role == "event") ?? m.Modules?.FirstOrDefault();
            return new NewsEntry
            {
                Title = main != null ? (main.DisplayName() + " " + main.Version).Trim() : "Release " + m.ReleaseId,
                Notes = m.NotesText(lang) ?? "",
                ReleaseId = m.ReleaseId,
            };
        }

        /// <summary>The heading of <paramref name="e"/>; a placeholder when there is none yet.</summary>
        public static string Heading(NewsEntry e) => e == null ? "No release notes yet" : e.Title;

        /// <summary>The notes of <paramref name="e"/>; an explanation when there are none.</summary>
        public static string Body(NewsEntry e)
        {
            if (e == null) return "The notes of the mod's release appear here after the first check for updates.";
            return string.IsNullOrWhiteSpace(e.Notes) ? "This release came without notes." : e.Notes;
        }
    }
}
