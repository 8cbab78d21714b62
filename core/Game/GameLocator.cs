using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Lotr.Updater.Core.Model;
using LotR.GameDetection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lotr.Updater.Core.Game
{
    /// <summary>The result of a game search: the games found, or a message saying why none.</summary>
    public sealed class GameSearch
    {
        /// <summary>The games found, best first.</summary>
        public List<GameTarget> Found { get; } = new List<GameTarget>();

        /// <summary>Why no game was found (or a note on what was found).</summary>
        public string Message { get; set; }
    }

    /// <summary>Finds Bannerlord installs.</summary>
    public class GameLocator
    {
        // The bin\ sub-folders holding the game's exe: Steam, Epic and copies use the first, the Xbox app the second.
        private const string WindowsBin = "Win64_Shipping_Client";
        private const string XboxBin = "Gaming.Desktop.x64_Shipping_Client";

        // The Epic Games Store's name for Bannerlord (also in its launch link).
        private const string EpicAppName = "Chickadee";

        private readonly Lazy<GameSearchRoots> _roots;

        /// <summary>A locator over this PC's real store folders (none outside Windows).</summary>
        public GameLocator()
        {
            // Worked out on first use, so a dev run (fixed game folder) never touches the registry or the drives.
            _roots = new Lazy<GameSearchRoots>(GameSearchRoots.ForThisPc);
        }

        /// <summary>A locator that searches only <paramref name="roots"/>.</summary>
        public GameLocator(GameSearchRoots roots)
        {
            if (roots == null) throw new ArgumentNullException(nameof(roots));
            _roots = new Lazy<GameSearchRoots>(() => roots);
        }

        /// <summary>The store's name as the player knows it.</summary>
        internal static string LabelOf(GameStore store)
        {
            switch (store)
            {
                case GameStore.Steam: return "Steam";
                case GameStore.Epic: return "Epic Games";
                case GameStore.Xbox: return "Xbox app";
                default: return "No store";
            }
        }

        /// <summary>
        /// Every install the stores know of: Steam libraries, then Epic, then the Xbox app. In a dev run the
        /// fixed game folder is the only game.
        /// </summary>
        public GameSearch Locate(UpdaterConfig config)
        {
            if (config.Dev)
            {
                // A dev run must never touch the player's real game, so the stores are not searched at all.
                if (string.IsNullOrEmpty(config.FixedGamePath))
                    return new GameSearch { Message = "Dev run without a --game folder." };
                return Examine(config.FixedGamePath, GameStore.None);
            }

            var roots = _roots.Value;
            var result = new GameSearch();
            var looked = new List<string>();
            var notes = new List<string>();

            foreach (var steam in roots.SteamFolders.Where(Directory.Exists))
                foreach (var lib in SteamLibraries.LibrariesOf(steam))
                {
                    if (looked.Contains("Steam library " + lib)) continue;
                    looked.Add("Steam library " + lib);
                    var dir = SteamLibraries.GameFolderIn(lib);
                    if (Directory.Exists(dir)) Take(result, Examine(dir, GameStore.Steam), notes);
                }

            foreach (var manifests in roots.EpicManifestFolders.Where(Directory.Exists))
            {
                looked.Add("Epic Games Launcher manifests in " + manifests);
                foreach (var dir in EpicInstalls(manifests)) Take(result, Examine(dir, GameStore.Epic), notes);
            }

            foreach (var xbox in roots.XboxFolders.Where(Directory.Exists))
            {
                looked.Add("Xbox app folder " + xbox);
                foreach (var dir in XboxCandidates(xbox))
                {
                    var one = Examine(dir, GameStore.Xbox);
                    // The Xbox app nests the game in Content\; the outer folder is only a fallback.
                    if (one.Found.Count > 0 || !dir.EndsWith("Content", StringComparison.OrdinalIgnoreCase)) Take(result, one, notes);
                }
            }

            if (result.Found.Count > 0)
            {
                result.Message = "Found " + string.Join("; ", result.Found.Select(g => g.Root + " (" + g.StoreLabel + ")")) + ".";
                return result;
            }
            var known = roots.SteamFolders.Concat(roots.EpicManifestFolders).Concat(roots.XboxFolders).ToList();
            var where = looked.Count > 0 ? "Looked in: " + string.Join("; ", looked) + "."
                      : known.Count > 0 ? "No Steam, Epic Games or Xbox app folder was found on this PC (looked for " + string.Join(", ", known) + ")."
                      : "This system has no game store folders to search.";
            result.Message = "Bannerlord was not found. " + where + (notes.Count > 0 ? " " + string.Join(" ", notes) : "");
            return result;
        }

        /// <summary>
        /// The folder as a game of <paramref name="store"/>, or a message saying why it is not one. With
        /// <see cref="GameStore.None"/> the store is read from the folder's layout (a Steam library, an Epic or
        /// an Xbox app install), else it stays None. A pick of the game's Modules or bin folder is taken as the game.
        /// </summary>
        public GameSearch Examine(string folder, GameStore store)
        {
            var result = new GameSearch();
            if (string.IsNullOrWhiteSpace(folder))
            {
                result.Message = "No folder was chosen.";
                return result;
            }
            string root;
            try { root = Path.GetFullPath(folder.Trim()); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException || ex is SecurityException)
            {
                result.Message = "\"" + folder + "\" is not a usable folder path.";
                return result;
            }
            if (!Directory.Exists(root))
            {
                result.Message = root + " was not found.";
                return result;
            }

            var game = GameRootAtOrAbove(root);
            if (game == null)
            {
                var noBin = !Directory.Exists(Path.Combine(root, "bin"));
                var noModules = !Directory.Exists(Path.Combine(root, "Modules"));
                result.Message = root + " is not the Bannerlord folder: it has no "
                                 + (noBin && noModules ? "bin and Modules folders" : noBin ? "bin folder" : "Modules folder")
                                 + ". Pick the folder that contains both.";
                return result;
            }

            if (store == GameStore.None) store = StoreFromLayout(game);
            var bin = BinFolderOf(game, store);
            var modules = Path.Combine(game, "Modules");
            var library = store == GameStore.Steam ? SteamLibraries.LibraryOf(game) : null;
            result.Found.Add(new GameTarget
            {
                Root = game,
                ModulesPath = modules,
                Store = store,
                BinFolderName = bin,
                GameVersion = VersionOf(game, bin),
                Writable = CanWrite(modules),
                WorkshopPath = library == null ? null : SteamLibraries.WorkshopIn(library),
            });
            return result;
        }

        // Adds what one folder gave, skipping a game already found through another route.
        private static void Take(GameSearch into, GameSearch one, List<string> notes)
        {
            foreach (var g in one.Found)
                if (!into.Found.Exists(x => UpdaterPaths.SamePath(x.Root, g.Root)))
                    into.Found.Add(g);
            if (one.Found.Count == 0 && one.Message != null) notes.Add(one.Message);
        }

        // The folder itself, or the game folder one or two levels up when the player picked Modules, bin or bin\<exe folder>.
        private static string GameRootAtOrAbove(string dir)
        {
            var d = new DirectoryInfo(dir);
            for (int up = 0; up <= 2 && d != null; up++, d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "bin")) && Directory.Exists(Path.Combine(d.FullName, "Modules")))
                    return d.FullName.Length > d.Root.FullName.Length ? d.FullName.TrimEnd('\\', '/') : d.FullName;
            return null;
        }

        private static GameStore StoreFromLayout(string game)
        {
            if (SteamLibraries.LibraryOf(game) != null) return GameStore.Steam;
            // The Epic Games Launcher keeps its install data in .egstore inside every game it installs.
            if (Directory.Exists(Path.Combine(game, ".egstore"))) return GameStore.Epic;
            for (var d = new DirectoryInfo(game); d != null; d = d.Parent)
                if (string.Equals(d.Name, "XboxGames", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.Name, "ModifiableWindowsApps", StringComparison.OrdinalIgnoreCase))
                    return GameStore.Xbox;
            if (Directory.Exists(Path.Combine(game, "bin", XboxBin)) && !Directory.Exists(Path.Combine(game, "bin", WindowsBin)))
                return GameStore.Xbox;
            return GameStore.None;
        }

        private static string BinFolderOf(string game, GameStore store)
        {
            var bin = Path.Combine(game, "bin");
            var known = store == GameStore.Xbox ? new[] { XboxBin, WindowsBin } : new[] { WindowsBin, XboxBin };
            foreach (var k in known)
                if (Directory.Exists(Path.Combine(bin, k))) return k;
            try
            {
                // An unusual build: whichever bin sub-folder carries the game's exe.
                foreach (var d in Directory.GetDirectories(bin))
                    if (File.Exists(Path.Combine(d, "Bannerlord.exe"))) return Path.GetFileName(d);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>The game's version from bin\&lt;folder&gt;\Version.xml (its Singleplayer entry, else Multiplayer), or null.</summary>
        private static string VersionOf(string game, string bin)
        {
            foreach (var folder in new[] { bin, WindowsBin, XboxBin }.Where(f => f != null).Distinct())
            {
                var file = Path.Combine(game, "bin", folder, "Version.xml");
                if (!File.Exists(file)) continue;
                try
                {
                    var doc = XDocument.Load(file);
                    foreach (var name in new[] { "Singleplayer", "Multiplayer" })
                    {
                        var v = (string)doc.Descendants(name).FirstOrDefault()?.Attribute("Value");
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                    }
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Unreadable: try the next folder, then "version unknown".
                }
            }
            return null;
        }

        /// <summary>Really creates and deletes a file in <paramref name="modules"/>: only that proves Windows lets us write there.</summary>
        private static bool CanWrite(string modules)
        {
            var probe = Path.Combine(modules, ".lotr-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var f = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.WriteByte(0);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return false;
            }
        }

        /// <summary>The install folders of Bannerlord named by the Epic Games Launcher's manifests.</summary>
        private static IEnumerable<string> EpicInstalls(string manifests)
        {
            string[] items;
            try { items = Directory.GetFiles(manifests, "*.item"); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { yield break; }
            foreach (var item in items)
            {
                JObject m;
                try { m = JObject.Parse(File.ReadAllText(item)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { continue; }
                var app = (string)m["AppName"];
                var main = (string)m["MainGameAppName"];
                var name = (string)m["DisplayName"] ?? "";
                var isBannerlord = string.Equals(app, EpicAppName, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(main, EpicAppName, StringComparison.OrdinalIgnoreCase)
                                   || name.IndexOf("Bannerlord", StringComparison.OrdinalIgnoreCase) >= 0;
                var location = (string)m["InstallLocation"];
                if (isBannerlord && !string.IsNullOrWhiteSpace(location)) yield return location;
            }
        }

        /// <summary>The folders under an Xbox app root that may be Bannerlord: each game's Content\ first, then the game folder itself.</summary>
        private static IEnumerable<string> XboxCandidates(string xboxRoot)
        {
            string[] dirs;
            try { dirs = Directory.GetDirectories(xboxRoot); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { yield break; }
            foreach (var d in dirs)
            {
                if (Path.GetFileName(d).IndexOf("Bannerlord", StringComparison.OrdinalIgnoreCase) < 0) continue;
                yield return Path.Combine(d, "Content");
                yield return d;
            }
        }
    }
}
