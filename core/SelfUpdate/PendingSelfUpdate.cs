using System;
using System.IO;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Model;
using LotR.Releases.Hashing;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>
    /// An updater build downloaded and checked, staged in <see cref="UpdaterPaths.UpdateDir"/> with a
    /// record of what it is, until a start swaps it in.
    /// </summary>
    public sealed class PendingSelfUpdate
    {
        private const string RecordName = "pending.json";

        /// <summary>The staged build's version.</summary>
        [JsonProperty("version")]
        public string Version { get; private set; }

        /// <summary>The SHA-256 the signed release gave for it.</summary>
        [JsonProperty("sha256")]
        public string Sha256 { get; private set; }

        /// <summary>Its size in bytes.</summary>
        [JsonProperty("size")]
        public long Size { get; private set; }

        /// <summary>The staged exe.</summary>
        [JsonIgnore]
        public string ExePath { get; private set; }

        /// <summary>The staged exe's place.</summary>
        internal static string ExeOf(UpdaterPaths paths) => Path.Combine(paths.UpdateDir, UpdaterPaths.ExeName);

        /// <summary>The record's file.</summary>
        internal static string RecordOf(UpdaterPaths paths) => Path.Combine(paths.UpdateDir, RecordName);

        /// <summary>
        /// The staged update, or null when there is none, its record cannot be read, or the staged
        /// exe is no longer the file that was checked.
        /// </summary>
        public static PendingSelfUpdate Load(UpdaterPaths paths)
        {
            try
            {
                var record = RecordOf(paths);
                var exe = ExeOf(paths);
                if (!File.Exists(record) || !File.Exists(exe)) return null;
                var p = JsonFile.Read<PendingSelfUpdate>(record);
                if (p == null || string.IsNullOrEmpty(p.Version) || string.IsNullOrEmpty(p.Sha256)) return null;
                // The staged file is held to the hash again: a file changed since the check (or a
                // download cut short by a crash) must never be swapped in.
                if (new FileInfo(exe).Length != p.Size || Sha256Util.OfFile(exe) != p.Sha256) return null;
                p.ExePath = exe;
                return p;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return null;
            }
        }

        /// <summary>Stages a checked exe and writes its record; the record goes last, so it only ever names a complete file.</summary>
        internal static PendingSelfUpdate Stage(UpdaterPaths paths, UpdaterRelease release, byte[] exe)
        {
            Clear(paths);
            AtomicFile.WriteAllBytes(ExeOf(paths), exe);
            var p = new PendingSelfUpdate
            {
                Version = release.Version,
                Sha256 = release.Sha256,
                Size = exe.LongLength,
                ExePath = ExeOf(paths),
            };
            JsonFile.Write(RecordOf(paths), p);
            return p;
        }

        /// <summary>Forgets the staged update (record first, so a half-cleared one never loads).</summary>
        internal static void Clear(UpdaterPaths paths)
        {
            if (File.Exists(RecordOf(paths))) File.Delete(RecordOf(paths));
            if (File.Exists(ExeOf(paths))) File.Delete(ExeOf(paths));
        }
    }
}
