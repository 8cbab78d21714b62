using System;
using System.Collections.Generic;

namespace Lotr.Updater.Core.Net
{
    /// <summary>
    /// The release server's URL layout, defined once: the updater asks for exactly these, and the
    /// dev server (stubs/DevServer) serves exactly these.
    /// </summary>
    public sealed class ServerEndpoints
    {
        /// <summary>
        /// The team's release server. Its release key is not embedded yet, so every release it
        /// offers is refused; dev runs and tests use a local server instead.
        /// </summary>
        public const string ProductionBase = "https://updates.lotr-mp-event.invalid/";

        /// <summary>The layout under <paramref name="baseUrl"/> (a trailing slash is added).</summary>
        public ServerEndpoints(string baseUrl)
        {
            Base = baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl : baseUrl + "/";
        }

        /// <summary>The server's base URL, ending in a slash.</summary>
        public string Base { get; }

        /// <summary>A channel's current release manifest (JSON).</summary>
        public string Manifest(string channel) => Base + "releases/" + Channel(channel) + "/manifest.json";

        /// <summary>The detached signature of <see cref="Manifest"/> (base64).</summary>
        public string ManifestSignature(string channel) => Manifest(channel) + ".sig";

        /// <summary>One piece of a release file, named by its SHA-256.</summary>
        public string Piece(string sha256) => Base + "pieces/" + sha256;

        /// <summary>The server notice ("battle in progress"), or 404 when there is none.</summary>
        public string Notice => Base + "notice.json";

        /// <summary>The site's news and next battle dates, in one document.</summary>
        public string SiteHub => Base + "site/hub.json";

        /// <summary>The security scans of a release.</summary>
        public string Security(string releaseId) => Base + "security/" + Uri.EscapeDataString(releaseId) + ".json";

        /// <summary>A channel's current updater release (JSON).</summary>
        public string UpdaterRelease(string channel) => Base + "updater/" + Channel(channel) + "/latest.json";

        /// <summary>The detached signature of <see cref="UpdaterRelease"/> (base64).</summary>
        public string UpdaterReleaseSignature(string channel) => UpdaterRelease(channel) + ".sig";

        /// <summary>An updater build's exe.</summary>
        public string UpdaterExe(string version) => Base + "updater/files/" + Uri.EscapeDataString(version) + "/LotRMPUpdater.exe";

        /// <summary>Where a support log is posted; the answer is a one-use code.</summary>
        public string Support => Base + "support";

        /// <summary>The lines About lists: what this updater talks to.</summary>
        public IEnumerable<string> Describe()
        {
            yield return "Release server: " + Base;
            yield return "Releases: " + Base + "releases/<stable|beta>/manifest.json (+ .sig)";
            yield return "Downloads: " + Base + "pieces/<sha256>";
            yield return "Notice, news and battle dates: " + Notice + ", " + SiteHub;
            yield return "Security scans: " + Base + "security/<release>.json";
            yield return "Updater updates: " + Base + "updater/<stable|beta>/latest.json";
            yield return "Support logs (only when you press Send): " + Support;
        }

        /// <summary>The channel as the server names it: any channel other than "beta" reads as stable.</summary>
        public static string Channel(string channel) => channel == "beta" ? "beta" : "stable";

        /// <summary>The team's Chronicles page (full release notes and news) on the server's site; opened in the browser, not fetched.</summary>
        public string Chronicles => Base + "chronicles/";
    }
}
