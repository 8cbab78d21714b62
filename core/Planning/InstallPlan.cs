using System;
using System.Collections.Generic;
using System.Linq;
using Lotr.Updater.Core.Game;
using LotR.Releases.Install;
using LotR.Releases.Model;

namespace Lotr.Updater.Core.Planning
{
    /// <summary>What happens to one file. The plan lists files grouped in this order.</summary>
    public enum FileActionKind
    {
        /// <summary>A file the release has and the folder does not.</summary>
        Add,
        /// <summary>A file whose content differs from the release.</summary>
        Replace,
        /// <summary>A file of an earlier release that this one no longer has.</summary>
        Remove,
    }

    /// <summary>How much an issue matters, lowest first.</summary>
    public enum IssueSeverity
    {
        /// <summary>Worth knowing; nothing to do.</summary>
        Message,
        /// <summary>Worth a look before installing.</summary>
        Warning,
        /// <summary>The install cannot go ahead until it is dealt with.</summary>
        Blocker,
    }

    /// <summary>Something the player should know about a plan, with an optional link.</summary>
    public sealed class PlanIssue
    {
        /// <summary>How much it matters.</summary>
        public IssueSeverity Severity { get; set; }

        /// <summary>What to tell the player.</summary>
        public string Text { get; set; }

        /// <summary>A page that helps, or null.</summary>
        public string LinkUrl { get; set; }

        /// <summary>The link's label, or null.</summary>
        public string LinkText { get; set; }
    }

    /// <summary>Where an existing copy of a piece's bytes lies on this PC.</summary>
    public sealed class LocalPiece
    {
        /// <summary>The file that holds it.</summary>
        public string Path { get; set; }

        /// <summary>Where in that file it starts.</summary>
        public long Offset { get; set; }
    }

    /// <summary>One file to add, replace or remove.</summary>
    public sealed class PlannedFile
    {
        /// <summary>Add, replace or remove.</summary>
        public FileActionKind Kind { get; set; }

        /// <summary>The path inside the module folder, with backslashes.</summary>
        public string RelPath { get; set; }

        /// <summary>The new file's size (0 for a removal).</summary>
        public long Size { get; set; }

        /// <summary>The current file's size (0 for an addition).</summary>
        public long OldSize { get; set; }

        /// <summary>Where the new bytes come from.</summary>
        public FileAction Source { get; set; }

        /// <summary>The bytes come from the Steam Workshop copy of the module.</summary>
        public bool FromWorkshop { get; set; }

        /// <summary>The release's entry for the new file; null for a removal.</summary>
        public ManifestFile File { get; set; }

        /// <summary>For <see cref="FileAction.CopyLocal"/>: the file with the same hash to copy.</summary>
        public string LocalSource { get; set; }

        /// <summary>Each piece of the new file, with where it already lies on this PC (null: downloaded).</summary>
        public List<Tuple<ManifestPiece, LocalPiece>> Chunks { get; set; } = new List<Tuple<ManifestPiece, LocalPiece>>();
    }

    /// <summary>The plan for one module folder.</summary>
    public sealed class ModulePlan
    {
        /// <summary>The release's module.</summary>
        public ManifestModule Module { get; set; }

        /// <summary>The module's folder under Modules (full path).</summary>
        public string TargetFolder { get; set; }

        /// <summary>The folder does not exist yet.</summary>
        public bool IsNewFolder { get; set; }

        /// <summary>The files to add, replace and remove.</summary>
        public List<PlannedFile> Actions { get; set; } = new List<PlannedFile>();

        /// <summary>Files already exactly as the release has them.</summary>
        public int UnchangedFiles { get; set; }

        /// <summary>Anything to do in this folder.</summary>
        public bool HasChanges => Actions.Count > 0;

        /// <summary>How many files get <paramref name="kind"/>.</summary>
        public int Count(FileActionKind kind) => Actions.Count(a => a.Kind == kind);
    }

    /// <summary>
    /// What installing a release would do to the game's Modules folder, worked out before anything
    /// is touched: the files, the pieces to download, what is reused, the space needed, and what
    /// stands in the way.
    /// </summary>
    public sealed class InstallPlan
    {
        /// <summary>The release to install.</summary>
        public ReleaseManifest Manifest { get; set; }

        /// <summary>The game it goes into.</summary>
        public GameTarget Game { get; set; }

        /// <summary>One entry per module of the release, in release order.</summary>
        public List<ModulePlan> Modules { get; set; } = new List<ModulePlan>();

        /// <summary>The distinct pieces to download (each once, however many files use it).</summary>
        public List<ManifestPiece> Downloads { get; set; } = new List<ManifestPiece>();

        /// <summary>The bytes to download.</summary>
        public long DownloadBytes => Downloads.Sum(d => d.Size);

        /// <summary>Pieces taken from the files already on this PC instead of downloaded.</summary>
        public int ReusedLocalChunks { get; set; }

        /// <summary>Their bytes.</summary>
        public long ReusedLocalBytes { get; set; }

        /// <summary>Bytes copied from the Steam Workshop copy instead of downloaded.</summary>
        public long WorkshopReusedBytes { get; set; }

        /// <summary>Room the new files take in each module's .lotr-staging folder until the end.</summary>
        public long StagingBytes { get; set; }

        /// <summary>Room the backup of the replaced and removed files takes.</summary>
        public long BackupBytes { get; set; }

        /// <summary>Where that backup goes.</summary>
        public string BackupPath { get; set; }

        /// <summary>The release signature's verdict, in words.</summary>
        public string SignatureStatus { get; set; }

        /// <summary>What the player should know, blockers included.</summary>
        public List<PlanIssue> Issues { get; set; } = new List<PlanIssue>();

        /// <summary>Anything to do at all.</summary>
        public bool HasChanges => Modules.Any(m => m.HasChanges);

        /// <summary>Something must be dealt with before installing.</summary>
        public bool IsBlocked => Issues.Any(i => i.Severity == IssueSeverity.Blocker);

        /// <summary>The pieces taken from the server (or the download cache): every piece not found in a local file, each once.</summary>
        internal List<ManifestPiece> PiecesToFetch()
        {
            return Modules.SelectMany(m => m.Actions).Where(a => a.Source != FileAction.CopyLocal)
                .SelectMany(a => a.Chunks).Where(c => c.Item2 == null).Select(c => c.Item1)
                .GroupBy(p => p.Sha256).Select(g => g.First()).ToList();
        }
    }
}
