using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lotr.Updater.Core.Game;
using LotR.Releases.Hashing;
using LotR.Releases.Model;

namespace Lotr.Updater.Core.Planning
{
    /// <summary>Module folders on this PC: their id, the Steam Workshop copies, and where release paths lie.</summary>
    internal static class ModuleCopies
    {
        /// <summary>The module id in <c>SubModule.xml</c> of <paramref name="folder"/>, or null.</summary>
        public static string IdOf(string folder)
        {
            var file = Path.Combine(folder, "SubModule.xml");
            if (!File.Exists(file)) return null;
            try { return XDocument.Load(file).Root?.Element("Id")?.Attribute("value")?.Value; }
            catch (Exception e) when (e is XmlException || e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Each subscribed Workshop item with the folder holding its module: the item folder itself, or
        /// a module folder inside it.
        /// </summary>
        public static IEnumerable<(string ItemId, string Root)> WorkshopItems(string workshopPath)
        {
            if (string.IsNullOrEmpty(workshopPath) || !Directory.Exists(workshopPath)) yield break;
            foreach (var item in Directory.GetDirectories(workshopPath))
            {
                if (File.Exists(Path.Combine(item, "SubModule.xml"))) { yield return (Path.GetFileName(item), item); continue; }
                foreach (var sub in Directory.GetDirectories(item).Where(d => File.Exists(Path.Combine(d, "SubModule.xml"))))
                    yield return (Path.GetFileName(item), sub);
            }
        }

        /// <summary>The Workshop copy of <paramref name="m"/> (by module id or folder name), or null.</summary>
        public static string WorkshopCopy(GameTarget game, ManifestModule m) => WorkshopCopies(game, m).Select(w => w.Root).FirstOrDefault();

        public static IEnumerable<(string ItemId, string Root)> WorkshopCopies(GameTarget game, ManifestModule m) =>
            WorkshopItems(game?.WorkshopPath)
                .Where(w => string.Equals(IdOf(w.Root), m.Id, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Path.GetFileName(w.Root), m.Folder, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A module's folder under Modules: one plain folder name, never a path or dots alone, even in a
        /// signed release.
        /// </summary>
        public static string ModuleFolder(string modulesPath, string folder)
        {
            if (string.IsNullOrEmpty(folder) || folder.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || folder.Trim('.').Length == 0)
                throw new InvalidDataException("The release names an unsafe module folder: \"" + folder + "\".");
            return Under(modulesPath, folder);
        }

        /// <summary>
        /// A release path (either slash) under <paramref name="folder"/>. A path that would leave the
        /// folder, or name a stream, is refused even in a signed release.
        /// </summary>
        public static string Under(string folder, string rel)
        {
            var parts = (rel ?? "").Split('/', '\\');
            if (parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOf(':') >= 0 || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new InvalidDataException("The release names an unsafe path: \"" + rel + "\".");
            return Path.Combine(folder, Path.Combine(parts));
        }
    }

    /// <summary>File hashes, remembered while a file keeps its size and time so a check does not re-read every file.</summary>
    internal sealed class FileHashes
    {
        private readonly Dictionary<string, (long Size, long Ticks, string Sha)> _known = new Dictionary<string, (long, long, string)>();

        /// <summary>The SHA-256 of <paramref name="path"/>; <paramref name="reread"/> ignores what is remembered.</summary>
        public string Of(string path, bool reread)
        {
            var fi = new FileInfo(path);
            long size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
            lock (_known)
                if (!reread && _known.TryGetValue(fi.FullName, out var k) && k.Size == size && k.Ticks == ticks) return k.Sha;
            var sha = Sha256Util.OfFile(path);
            lock (_known) _known[fi.FullName] = (size, ticks, sha);
            return sha;
        }
    }
}
