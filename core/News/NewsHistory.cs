using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Core.News
{
    /// <summary>
    /// Every release whose notes the updater has seen, kept in a file with a copy of the notes, so
    /// "what was new" survives the next update and shows even when nothing is installed.
    /// </summary>
    public sealed class NewsHistory
    {
        // Enough for any "previous" list; older entries are dropped so the file stays small.
        private const int Kept = 30;

        private readonly string _file;
        private readonly List<NewsEntry> _entries;

        /// <summary>The history kept in <paramref name="file"/>; a missing or damaged file starts it empty.</summary>
        public NewsHistory(string file)
        {
            _file = file;
            _entries = Load(file);
        }

        /// <summary>The usual file, in the updater's home.</summary>
        public static string DefaultFile(UpdaterPaths paths) => Path.Combine(paths.Home, "news-history.json");

        /// <summary>Adds <paramref name="entry"/> (null is ignored); true when its release was not in the history yet.</summary>
        public bool Record(NewsEntry entry)
        {
            if (entry == null || Known(entry)) return false;
            _entries.Add(new NewsEntry
            {
                Title = entry.Title,
                Notes = entry.Notes,
                ReleaseId = entry.ReleaseId,
                SeenUtc = entry.SeenUtc == default(DateTime) ? DateTime.UtcNow : entry.SeenUtc,
            });
            if (_entries.Count > Kept) _entries.RemoveRange(0, _entries.Count - Kept);
            return true;
        }

        /// <summary>Writes the history to its file.</summary>
        public void Save() => JsonFile.Write(_file, _entries);

        /// <summary>At most <paramref name="max"/> entries other than <paramref name="current"/>, most recently seen first.</summary>
        public List<NewsEntry> Previous(NewsEntry current, int max)
        {
            return _entries
                .Where(e => current == null || !SameRelease(e, current))
                // Two releases seen in the same refresh (installed and pending) are ordered by id,
                // which sorts in release order.
                .OrderByDescending(e => e.SeenUtc).ThenByDescending(e => e.ReleaseId, StringComparer.Ordinal)
                .Take(Math.Max(0, max))
                .ToList();
        }

        private bool Known(NewsEntry entry) => _entries.Any(e => SameRelease(e, entry));

        // An entry without a release id (never from a manifest) is told apart by its title.
        private static bool SameRelease(NewsEntry a, NewsEntry b)
            => a.ReleaseId != null || b.ReleaseId != null ? a.ReleaseId == b.ReleaseId : a.Title == b.Title;

        // Only display history: a damaged file starts again empty rather than stopping the News page.
        private static List<NewsEntry> Load(string file)
            => (JsonFile.Read<List<NewsEntry>>(file) ?? new List<NewsEntry>()).Where(e => e != null).ToList();
    }
}
