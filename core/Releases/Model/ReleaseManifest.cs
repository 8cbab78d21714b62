using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LotR.Releases.Model
{
    /// <summary>
    /// One release of the event's modules, as the release server publishes it (manifest.json, signed
    /// beside it): every module, every file with its size and SHA-256, and the pieces each file is
    /// downloaded in.
    /// </summary>
    public sealed class ReleaseManifest
    {
        /// <summary>The release's id, e.g. "2026.12.13-1"; ids of one channel sort in release order.</summary>
        [JsonProperty("releaseId")] public string ReleaseId { get; set; }

        /// <summary>Release notes by language ("en", …).</summary>
        [JsonProperty("notes")] public Dictionary<string, string> Notes { get; set; } = new Dictionary<string, string>();

        /// <summary>The modules, in release order.</summary>
        [JsonProperty("modules")] public List<ManifestModule> Modules { get; set; } = new List<ManifestModule>();

        /// <summary>Reads a manifest from its JSON text.</summary>
        public static ReleaseManifest Parse(string json) => JsonConvert.DeserializeObject<ReleaseManifest>(json);

        /// <summary>The JSON text of this manifest.</summary>
        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    /// <summary>One module folder under the game's Modules folder.</summary>
    public sealed class ManifestModule
    {
        /// <summary>The module's id (SubModule.xml), e.g. "LotRMPEvent".</summary>
        [JsonProperty("id")] public string Id { get; set; }

        /// <summary>The player-facing name; the id when unset.</summary>
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>The folder name under <c>&lt;game&gt;\Modules</c>.</summary>
        [JsonProperty("folder")] public string Folder { get; set; }

        /// <summary>The module's version, e.g. "v1.4.0".</summary>
        [JsonProperty("version")] public string Version { get; set; }

        /// <summary>"core", "event" or "admin-client".</summary>
        [JsonProperty("role")] public string Role { get; set; }

        /// <summary>Every file of the module.</summary>
        [JsonProperty("files")] public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

        /// <summary>The module's size on disk.</summary>
        [JsonIgnore] public long TotalSize => Files.Sum(f => f.Size);
    }

    /// <summary>One file of a module.</summary>
    public sealed class ManifestFile
    {
        /// <summary>Its path inside the module folder, with forward slashes.</summary>
        [JsonProperty("path")] public string Path { get; set; }

        /// <summary>Its size in bytes.</summary>
        [JsonProperty("size")] public long Size { get; set; }

        /// <summary>The SHA-256 of the whole file.</summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }

        /// <summary>The pieces it is downloaded in, in order; together they are the whole file.</summary>
        [JsonProperty("pieces")] public List<ManifestPiece> Pieces { get; set; } = new List<ManifestPiece>();
    }

    /// <summary>One piece of a file: a byte range, served by its hash.</summary>
    public sealed class ManifestPiece
    {
        /// <summary>Where the piece starts in the file.</summary>
        [JsonProperty("offset")] public long Offset { get; set; }

        /// <summary>Its length.</summary>
        [JsonProperty("size")] public long Size { get; set; }

        /// <summary>The SHA-256 of its bytes; the server serves it under this name.</summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }
    }

    /// <summary>What the window shows of a release and its modules.</summary>
    public static class ManifestExtensions
    {
        /// <summary>The player-facing name of a module.</summary>
        public static string DisplayName(this ManifestModule m) => string.IsNullOrEmpty(m.Name) ? m.Id : m.Name;

        /// <summary>The core module, which every other module needs.</summary>
        public static bool IsCore(this ManifestModule m) => m.Role == "core";

        /// <summary>The release notes in <paramref name="lang"/>, else in English, else any; null when there are none.</summary>
        public static string NotesText(this ReleaseManifest m, string lang)
        {
            if (m?.Notes == null || m.Notes.Count == 0) return null;
            if (lang != null && m.Notes.TryGetValue(lang, out var t)) return t;
            if (m.Notes.TryGetValue("en", out t)) return t;
            return m.Notes.Values.First();
        }
    }
}
