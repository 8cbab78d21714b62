using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.News;
using Lotr.Updater.Core.Security;
using Newtonsoft.Json;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        // How much of the log a support upload carries: enough to see the last few starts.
        private const int SupportLogLines = 300;

        /// <summary>
        /// The server's notice, or null when there is none (404), when it has already ended, or when
        /// it cannot be fetched or read: the window asks for it after a failed check and must not fail
        /// a second time, so a failure is only logged.
        /// </summary>
        public async Task<ServerNotice> FetchServerNoticeAsync(CancellationToken ct)
        {
            try
            {
                var json = await _http.GetStringOrNullAsync(Endpoints.Notice, ct).ConfigureAwait(false);
                if (json == null) return null;
                var n = ServerJson.Read<ServerNotice>(json);
                if (n == null || (string.IsNullOrWhiteSpace(n.Title) && string.IsNullOrWhiteSpace(n.Message))) return null;
                // A notice left on the server after its end would show "battle in progress" forever.
                if (n.UntilUtc.HasValue && n.UntilUtc.Value <= _utcNow()) return null;
                Log.Info("Server notice: " + n.Title + (n.UntilUtc.HasValue ? " (until " + n.UntilUtc.Value.ToString("o", CultureInfo.InvariantCulture) + ")" : ""));
                return n;
            }
            catch (Exception e) when (e is HttpFetchException || e is JsonException)
            {
                Log.Warn("Server notice not available: " + e.Message);
                return null;
            }
        }

        /// <summary>The site's news and battle dates in one call, or null when the server has no hub (404). Throws <see cref="HttpFetchException"/> or <see cref="JsonException"/> on failure.</summary>
        public async Task<SiteHub> FetchSiteHubAsync(CancellationToken ct)
        {
            var json = await _http.GetStringOrNullAsync(Endpoints.SiteHub, ct).ConfigureAwait(false);
            if (json == null) return null;
            var hub = ServerJson.Read<SiteHub>(json) ?? new SiteHub();
            // The window counts both lists, so "missing" reads as "empty".
            hub.News = (hub.News ?? new List<SiteNewsItem>()).Where(i => i != null).ToList();
            hub.Musters = (hub.Musters ?? new List<Schedule.Muster>()).Where(m => m != null).ToList();
            return hub;
        }

        /// <summary>
        /// The virus scans of release <paramref name="releaseId"/>; empty when the server has none for
        /// it (404). A failure is logged and thrown (<see cref="HttpFetchException"/>, <see cref="JsonException"/>).
        /// </summary>
        public async Task<IEnumerable<SecurityScan>> FetchSecurityAsync(string releaseId, CancellationToken ct)
        {
            try
            {
                var json = await _http.GetStringOrNullAsync(Endpoints.Security(releaseId), ct).ConfigureAwait(false);
                if (json == null) return new List<SecurityScan>();
                var doc = ServerJson.Read<SecurityDocument>(json);
                return (doc?.Scans ?? new List<SecurityScan>()).Where(s => s != null).ToList();
            }
            catch (Exception e) when (e is HttpFetchException || e is JsonException)
            {
                // The window loads the scans without waiting for them, so this line is the only trace.
                Log.Warn("Security scans of " + releaseId + " not available: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// The support log, exactly as shown and sent: the updater, the game found, the installed
        /// release, the channel and the recent log lines, with the player's name, PC name, e-mail
        /// and IP addresses masked.
        /// </summary>
        public string BuildSupportLog()
        {
            var sb = new StringBuilder();
            sb.AppendLine("LotR MP updater support log, made " + _utcNow().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
            sb.AppendLine("Updater: " + (Config.AppVersion ?? "unknown") + (Config.Dev ? " (dev run against " + Endpoints.Base + ")" : ""));
            sb.AppendLine("System: " + RuntimeInformation.OSDescription.Trim() + ", " + RuntimeInformation.FrameworkDescription.Trim());
            var g = Game;
            sb.AppendLine(g != null
                ? "Game: " + g.Root + " (" + g.StoreLabel + "), version " + (g.GameVersion ?? "unknown") + (g.Writable == false ? ", Modules not writable" : "")
                : "Game: not found" + (LastSearch != null ? " (" + LastSearch.Message + ")" : ""));
            var m = InstalledManifest;
            sb.AppendLine(m != null
                ? "Installed release: " + m.ReleaseId + " (" + string.Join(", ", m.Modules.Select(x => x.Id + " " + x.Version)) + ")"
                : "Installed release: " + (State.InstalledReleaseId ?? "none recorded"));
            sb.AppendLine("Channel: " + State.Channel + (State.PendingReleaseId != null ? ", pending " + State.PendingReleaseId : ""));
            sb.AppendLine();
            sb.AppendLine("Recent log lines:");
            foreach (var line in RecentLogLines(SupportLogLines)) sb.AppendLine(line);
            return LogMasker.Mask(sb.ToString());
        }

        /// <summary>Uploads <paramref name="text"/> (the support log) and returns the server's one-use code. Throws <see cref="HttpFetchException"/> or <see cref="InvalidDataException"/>.</summary>
        public async Task<SupportReceipt> SendSupportAsync(string text, CancellationToken ct)
        {
            var json = await _http.PostStringAsync(Endpoints.Support, text ?? "", "text/plain", ct).ConfigureAwait(false);
            SupportReceipt r;
            try { r = ServerJson.Read<SupportReceipt>(json); }
            catch (JsonException e) { throw new InvalidDataException("The support server's answer could not be read.", e); }
            if (r == null || string.IsNullOrWhiteSpace(r.Code)) throw new InvalidDataException("The support server answered without a code.");
            return r;
        }

        // The last lines of the newest log files, oldest first.
        private List<string> RecentLogLines(int max)
        {
            var lines = new List<string>();
            if (!Directory.Exists(Log.LogDir)) return lines;
            // The file names carry the date (updater-yyyyMMdd.log), so name order is time order.
            foreach (var f in Directory.GetFiles(Log.LogDir, "updater-*.log").OrderByDescending(x => x, StringComparer.Ordinal))
            {
                string[] fileLines;
                try
                {
                    // The log may be written to while it is read.
                    using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(s, Encoding.UTF8))
                        fileLines = r.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                lines.InsertRange(0, fileLines.Skip(Math.Max(0, fileLines.Length - (max - lines.Count))));
                if (lines.Count >= max) break;
            }
            return lines;
        }

        // The security document of one release: {"scans": [...]}.
        private sealed class SecurityDocument
        {
            [JsonProperty("scans")] public List<SecurityScan> Scans { get; set; }
        }
    }
}
