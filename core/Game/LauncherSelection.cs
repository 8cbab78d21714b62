using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Lotr.Updater.Core.IO;
using LotR.Releases.Model;

namespace Lotr.Updater.Core.Game
{
    /// <summary>
    /// The Bannerlord launcher's mod list (<c>LauncherData.xml</c>): whether our modules are ticked in its
    /// Multiplayer tab, ticking them there on request, and undoing that. Only the Multiplayer list is changed,
    /// the rest of the file is kept as it is, a dated copy of the previous file is kept beside it, and nothing
    /// is written while the game or its launcher runs (the launcher saves its own list when it closes).
    /// </summary>
    public sealed class LauncherSelection
    {
        // The game's own modules, which load before any mod.
        private static readonly HashSet<string> Official = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Native", "Multiplayer", "SandBoxCore", "SandBox", "CustomBattle", "StoryMode", "BirthAndDeath",
        };

        // A dated copy of the list is kept beside it before each change.
        private const string CopyPrefix = ".before-LotR-";

        private readonly IProcessProbe _probe;
        private readonly Func<DateTime> _now;

        /// <summary>
        /// The list at <paramref name="path"/>. <paramref name="probe"/> tells whether the game runs (null: the
        /// system's process list); <paramref name="now"/> dates the copies (null: the local clock).
        /// </summary>
        public LauncherSelection(string path, IProcessProbe probe, Func<DateTime> now = null)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("The launcher file's path is needed.", nameof(path));
            FilePath = Path.GetFullPath(path);
            _probe = probe ?? new SystemProcessProbe();
            _now = now ?? (() => DateTime.Now);
        }

        /// <summary>The launcher's file.</summary>
        public string FilePath { get; }

        /// <summary><c>Documents\Mount and Blade II Bannerlord\Configs\LauncherData.xml</c>, or null when Documents is unknown.</summary>
        public static string DefaultPath()
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return string.IsNullOrEmpty(docs) ? null : Path.Combine(docs, "Mount and Blade II Bannerlord", "Configs", "LauncherData.xml");
        }

        /// <summary>
        /// The modules of <paramref name="m"/> the player ticks: all but the "admin-client" one, the core module
        /// first, then release order. Empty for a null manifest.
        /// </summary>
        public static IReadOnlyList<LauncherModule> ModulesFor(ReleaseManifest m)
        {
            if (m?.Modules == null) return new LauncherModule[0];
            return m.Modules
                .Where(x => x != null && !string.Equals(x.Role, "admin-client", StringComparison.Ordinal))
                .OrderBy(x => x.IsCore() ? 0 : 1)
                .Select(x => new LauncherModule(string.IsNullOrEmpty(x.Id) ? x.Folder : x.Id, x.DisplayName(), x.Version))
                .Where(x => !string.IsNullOrEmpty(x.Id))
                .ToList();
        }

        /// <summary>Whether <paramref name="mods"/> are ticked in the Multiplayer list in the right order. Writes nothing.</summary>
        public LauncherSelectionResult Inspect(IReadOnlyList<LauncherModule> mods)
        {
            if (mods == null || mods.Count == 0) return Result(LauncherSelectionOutcome.AlreadyTicked, "There is no LotR module to tick.");
            if (!File.Exists(FilePath)) return NotFound();
            var doc = Load(File.ReadAllBytes(FilePath), out var failed);
            if (doc == null) return failed;
            var state = ListState.Of(doc, mods);
            var r = Result(state.Good ? LauncherSelectionOutcome.AlreadyTicked : LauncherSelectionOutcome.NotTicked, state.Describe(mods));
            r.OtherLotREntries = state.Others;
            return r;
        }

        /// <summary>
        /// Ticks <paramref name="mods"/> in the Multiplayer list, in their order after the game's own modules,
        /// keeping a dated copy of the previous file. Other LotR entries are reported, not removed.
        /// </summary>
        public LauncherSelectionResult Apply(IReadOnlyList<LauncherModule> mods)
        {
            if (mods == null || mods.Count == 0) return Result(LauncherSelectionOutcome.AlreadyTicked, "There is no LotR module to tick.");
            if (!File.Exists(FilePath)) return NotFound();
            var before = File.ReadAllBytes(FilePath);
            var doc = Load(before, out var failed);
            if (doc == null) return failed;

            var state = ListState.Of(doc, mods);
            if (state.Good)
            {
                var ok = Result(LauncherSelectionOutcome.AlreadyTicked, state.Describe(mods));
                ok.OtherLotREntries = state.Others;
                return ok;
            }
            var running = Running();
            if (running != null) return running;

            Tick(doc.Root, mods);
            var after = Save(doc, before);
            var copy = KeepCopy(before);
            AtomicFile.WriteAllBytes(FilePath, after);

            var r = Result(LauncherSelectionOutcome.Changed,
                "Ticked " + Join(mods.Select(x => x.Name).ToList()) + " in the launcher's Multiplayer tab"
                + (mods.Count > 1 ? ", in that order" : "") + ". The previous list is kept in " + Path.GetFileName(copy) + "."
                + OthersNote(state.Others));
            r.OtherLotREntries = state.Others;
            r.Undo = new LauncherSelectionUndo(FilePath, before, after, copy);
            return r;
        }

        /// <summary>Puts back the file as it was before the tick <paramref name="undo"/> came from.</summary>
        public LauncherSelectionResult Undo(LauncherSelectionUndo undo)
        {
            if (undo == null) return Result(LauncherSelectionOutcome.Failed, "There is no tick to undo.");
            if (!string.Equals(undo.FilePath, FilePath, StringComparison.OrdinalIgnoreCase))
                return Result(LauncherSelectionOutcome.Failed, "That undo point belongs to another launcher file (" + undo.FilePath + ").");
            var running = Running();
            if (running != null) return running;
            var now = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
            // The launcher saves its list when it closes; putting the old bytes back over a newer list would
            // silently lose whatever the player changed since.
            if (now == null || !now.SequenceEqual(undo.Written))
                return Result(LauncherSelectionOutcome.ChangedSince,
                    "The launcher's list changed after the tick, so it was left as it is. The list from before the tick is kept in " + undo.BackupPath + ".");
            AtomicFile.WriteAllBytes(FilePath, undo.Previous);
            return Result(LauncherSelectionOutcome.Changed, "The launcher's mod list is back as it was before the tick.");
        }

        private LauncherSelectionResult Running()
        {
            var running = _probe.RunningGameProcesses();
            if (running.Count == 0) return null;
            return Result(LauncherSelectionOutcome.GameRunning,
                RunningProcessInfo.GameRunningText(running) + " The launcher saves its own mod list when it closes. Nothing was changed.");
        }

        private LauncherSelectionResult NotFound() =>
            Result(LauncherSelectionOutcome.NotFound,
                "The Bannerlord launcher's mod list was not found (" + FilePath + "). Start the Bannerlord launcher once, close it, then try again.");

        private static LauncherSelectionResult Result(LauncherSelectionOutcome o, string message) =>
            new LauncherSelectionResult { Outcome = o, Message = message };

        private XDocument Load(byte[] bytes, out LauncherSelectionResult failed)
        {
            failed = null;
            XDocument doc;
            try
            {
                // Whitespace is kept so the file is written back exactly as it was, apart from the entries we touch.
                using (var s = new MemoryStream(bytes)) doc = XDocument.Load(s, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException ex)
            {
                failed = Result(LauncherSelectionOutcome.Failed, "The launcher's mod list (" + FilePath + ") is not readable (" + ex.Message + "). Tick the mods yourself in its Multiplayer tab.");
                return null;
            }
            if (doc.Root == null || doc.Root.Name.LocalName != "UserData")
            {
                failed = Result(LauncherSelectionOutcome.Failed, FilePath + " is not the launcher's mod list (no UserData). Tick the mods yourself in its Multiplayer tab.");
                return null;
            }
            return doc;
        }

        // The bytes of doc, in the encoding (and byte-order mark) of the file it came from.
        private static byte[] Save(XDocument doc, byte[] original)
        {
            Encoding enc = original.Length >= 2 && original[0] == 0xFF && original[1] == 0xFE ? new UnicodeEncoding(false, true)
                         : new UTF8Encoding(original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF);
            var settings = new XmlWriterSettings
            {
                Encoding = enc,
                OmitXmlDeclaration = doc.Declaration == null,
                Indent = false,
            };
            // Reading turned the file's CRLF line ends into LF; a file written with CRLF gets them back.
            if (Array.IndexOf(original, (byte)'\r') >= 0)
            {
                settings.NewLineHandling = NewLineHandling.Replace;
                settings.NewLineChars = "\r\n";
            }
            else settings.NewLineHandling = NewLineHandling.None;
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, settings)) doc.Save(w);
                return ms.ToArray();
            }
        }

        // Our entries: moved, in order, right after the last of the game's own modules, and ticked.
        private static void Tick(XElement root, IReadOnlyList<LauncherModule> mods)
        {
            var unit = IndentUnit(root);
            var mp = ChildOrNew(root, "MultiplayerData", unit);
            var list = ChildOrNew(mp, "ModDatas", unit);

            var ours = new List<XElement>();
            foreach (var mod in mods)
            {
                var same = list.Elements("UserModData").Where(e => SameId(IdOf(e), mod.Id)).ToList();
                var entry = same.FirstOrDefault() ?? NewEntry(mod);
                // A second entry with one of our ids would leave the launcher to pick one of the two.
                foreach (var e in same) Detach(e);
                var selected = entry.Element("IsSelected");
                if (selected != null) selected.Value = "true";
                else AppendChild(entry, new XElement("IsSelected", "true"), unit);
                ours.Add(entry);
            }

            var anchor = list.Elements("UserModData").LastOrDefault(e => Official.Contains(IdOf(e) ?? ""));
            var first = list.Elements("UserModData").FirstOrDefault();
            if (anchor != null)
            {
                var indent = IndentBefore(anchor);
                var at = anchor;
                foreach (var e in ours) { at.AddAfterSelf(Spaced(indent, e)); at = e; }
            }
            else if (first != null)
            {
                var indent = IndentBefore(first);
                XNode before = first.PreviousNode is XText t && indent != null ? (XNode)t : first;
                foreach (var e in ours) before.AddBeforeSelf(Spaced(indent, e));
            }
            else
            {
                foreach (var e in ours) AppendChild(list, e, unit);
            }

            // New entries get the indentation of their place.
            foreach (var e in ours.Where(e => e.Annotation<NewEntryMark>() != null)) Reindent(e, unit);
        }

        private sealed class NewEntryMark { }

        private static XElement NewEntry(LauncherModule mod)
        {
            var e = new XElement("UserModData", new XElement("Id", mod.Id));
            if (!string.IsNullOrEmpty(mod.Version)) e.Add(new XElement("LastKnownVersion", mod.Version));
            e.Add(new XElement("IsSelected", "true"));
            e.AddAnnotation(new NewEntryMark());
            return e;
        }

        private static object[] Spaced(string indent, XElement e) =>
            indent == null ? new object[] { e } : new object[] { new XText(indent), e };

        // Lays out a new entry's children one per line, one unit deeper than the entry itself.
        private static void Reindent(XElement e, string unit)
        {
            var indent = IndentBefore(e);
            if (indent == null) return;
            var children = e.Elements().ToList();
            e.RemoveNodes();
            foreach (var c in children) e.Add(new XText(indent + unit), c);
            e.Add(new XText(indent));
        }

        private static XElement ChildOrNew(XElement parent, string name, string unit)
        {
            var child = parent.Element(name);
            if (child != null) return child;
            child = new XElement(name);
            AppendChild(parent, child, unit);
            return child;
        }

        // Adds child as the last element of parent, indented like its siblings when the file is indented.
        private static void AppendChild(XElement parent, XElement child, string unit)
        {
            var parentIndent = IndentBefore(parent);
            var last = parent.Elements().LastOrDefault();
            if (parentIndent == null) parent.Add(child);
            else if (last != null) last.AddAfterSelf(new XText(IndentBefore(last) ?? parentIndent + unit), child);
            else
            {
                parent.RemoveNodes();
                parent.Add(new XText(parentIndent + unit), child, new XText(parentIndent));
            }
        }

        // Removes an element with the line break and indentation before it.
        private static void Detach(XElement e)
        {
            if (e.Parent == null) return;
            if (e.PreviousNode is XText t && string.IsNullOrWhiteSpace(t.Value)) t.Remove();
            e.Remove();
        }

        // The whitespace before e (a line break and indentation), or null when the file is not indented.
        private static string IndentBefore(XElement e)
        {
            if (e.PreviousNode is XText t && string.IsNullOrWhiteSpace(t.Value) && t.Value.IndexOf('\n') >= 0) return t.Value;
            if (e.Parent == null)
            {
                // The root element: indented files break lines inside it, which tells the line ending.
                var inner = e.Nodes().OfType<XText>().FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Value) && x.Value.IndexOf('\n') >= 0);
                return inner == null ? null : inner.Value.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            }
            return null;
        }

        // One level of indentation as the file uses it (two spaces when it cannot tell).
        private static string IndentUnit(XElement root)
        {
            var child = root.Elements().FirstOrDefault(c => IndentBefore(c) != null);
            if (child != null)
            {
                var a = IndentBefore(root) ?? "";
                var b = IndentBefore(child);
                var unit = b.TrimStart('\r', '\n').Substring(0, Math.Max(0, b.TrimStart('\r', '\n').Length - a.TrimStart('\r', '\n').Length));
                if (unit.Length > 0) return unit;
            }
            return "  ";
        }

        private static string IdOf(XElement e) => ((string)e.Element("Id"))?.Trim();

        private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool IsTicked(XElement e) => string.Equals(((string)e.Element("IsSelected"))?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

        // Writes the previous bytes to a new dated file beside the list and returns its path.
        private string KeepCopy(byte[] previous)
        {
            var dir = Path.GetDirectoryName(FilePath);
            var stem = Path.GetFileNameWithoutExtension(FilePath) + CopyPrefix + _now().ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
            var ext = Path.GetExtension(FilePath);
            for (int n = 1; ; n++)
            {
                var copy = Path.Combine(dir, stem + (n == 1 ? "" : "-" + n) + ext);
                try
                {
                    using (var f = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Write(previous, 0, previous.Length);
                    return copy;
                }
                catch (IOException) when (File.Exists(copy) && n < 100)
                {
                    // Two ticks in one second: the next free name.
                }
            }
        }

        private static string OthersNote(IReadOnlyList<string> others) =>
            others.Count == 0 ? "" : " Other LotR entries are also in the list: " + Join(others) + " (left as they are; untick them in the launcher if they are old copies).";

        private static string Join(IReadOnlyList<string> xs) =>
            xs.Count == 1 ? xs[0] : string.Join(", ", xs.Take(xs.Count - 1)) + " and " + xs[xs.Count - 1];

        /// <summary>Where our modules stand in the Multiplayer list.</summary>
        private sealed class ListState
        {
            internal readonly List<string> Missing = new List<string>();
            internal readonly List<string> Unticked = new List<string>();
            internal bool WrongOrder;
            internal IReadOnlyList<string> Others = new string[0];

            internal bool Good => Missing.Count == 0 && Unticked.Count == 0 && !WrongOrder;

            internal static ListState Of(XDocument doc, IReadOnlyList<LauncherModule> mods)
            {
                var s = new ListState();
                var entries = doc.Root.Element("MultiplayerData")?.Element("ModDatas")?.Elements("UserModData").ToList() ?? new List<XElement>();
                var ids = entries.Select(IdOf).ToList();
                var lastOfficial = ids.FindLastIndex(i => i != null && Official.Contains(i));
                var previous = lastOfficial;
                foreach (var mod in mods)
                {
                    var at = ids.FindIndex(i => SameId(i, mod.Id));
                    if (at < 0) { s.Missing.Add(mod.Name); continue; }
                    if (!IsTicked(entries[at])) s.Unticked.Add(mod.Name);
                    if (at <= previous) s.WrongOrder = true;
                    previous = at;
                }
                s.Others = ids.Where(i => i != null && i.StartsWith("LotR", StringComparison.OrdinalIgnoreCase)
                                          && !mods.Any(m => SameId(m.Id, i)))
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return s;
            }

            internal string Describe(IReadOnlyList<LauncherModule> mods)
            {
                var names = mods.Select(m => m.Name).ToList();
                string text;
                if (Good) text = Join(names) + (names.Count == 1 ? " is" : " are") + " ticked in the launcher's Multiplayer tab.";
                else if (Missing.Count + Unticked.Count > 0)
                    text = "Not ticked in the launcher's Multiplayer tab yet: " + Join(Missing.Concat(Unticked).ToList()) + ".";
                else text = Join(names) + " are ticked in the launcher's Multiplayer tab but not in the right order (after the game's own modules, "
                            + names[0] + " first).";
                return text + OthersNote(Others);
            }
        }
    }
}
