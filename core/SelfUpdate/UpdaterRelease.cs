using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>
    /// The release document of one updater build, as the release server publishes it per channel
    /// (signed, like the mod releases): which version, and the SHA-256 and size of its exe.
    /// </summary>
    public sealed class UpdaterRelease
    {
        /// <summary>The build's version, major.minor.build.</summary>
        public string Version { get; set; }

        /// <summary>The SHA-256 of the exe, lower-case hex.</summary>
        public string Sha256 { get; set; }

        /// <summary>The exe's size in bytes.</summary>
        public long Size { get; set; }

        /// <summary>The document as the server serves it (the signature covers exactly these bytes).</summary>
        public string ToJson()
        {
            var o = new JObject
            {
                ["version"] = Version,
                ["sha256"] = Sha256,
                ["size"] = Size,
            };
            return o.ToString(Formatting.Indented);
        }

        /// <summary>Reads a served document; throws <see cref="SelfUpdateException"/> when it is not one.</summary>
        public static UpdaterRelease Parse(byte[] document)
        {
            JObject o;
            try { o = JObject.Parse(Encoding.UTF8.GetString(document ?? new byte[0])); }
            catch (JsonException e) { throw new SelfUpdateException("The updater release document is unreadable (" + e.Message + ").", e); }
            var r = new UpdaterRelease
            {
                // The same major.minor.build form the running exe reports, so the probation ticket
                // and the swapped-in copy name the version alike ("v1.2" is 1.2.0).
                Version = SelfInstallPolicy.NormalizeFileVersion((string)o["version"]),
                Sha256 = ((string)o["sha256"] ?? "").Trim().ToLowerInvariant(),
                Size = o["size"] != null && o["size"].Type == JTokenType.Integer ? (long)o["size"] : -1,
            };
            // A version that does not read as one could not be ordered, and the hash is what the
            // download is held to: without either the document is useless.
            if (AppVersions.Compare(r.Version, null) <= 0)
                throw new SelfUpdateException("The updater release document names no readable version.");
            if (r.Sha256.Length != 64 || !IsHex(r.Sha256))
                throw new SelfUpdateException("The updater release document has no SHA-256 of its exe.");
            return r;
        }

        private static bool IsHex(string s)
        {
            foreach (var c in s)
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
    }
}
