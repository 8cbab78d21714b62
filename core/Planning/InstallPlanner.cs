/*
 * Compares a release, and the release installed before it, with the game's Modules folder and
 * builds an InstallPlan without writing anything. Build runs in two passes. The first walks every
 * module and file, counts unchanged files, plans removals, and fills a hash-to-path map with whole
 * files found in Modules or in the Workshop copy. The second turns each changed file into a copy,
 * a rebuild from matching pieces, or a download, using the finished map. It then drops pieces
 * already in the download cache, sums the backup room and adds issues, with MatchPieces and
 * ReadPiece checking pieces by hash at their own offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Model;
using LotR.Releases.Hashing;
using LotR.Releases.Install;
using LotR.Releases.Model;

namespace Lotr.Updater.Core.Planning
{
    /// <summary>
    /// Works out an <see cref="InstallPlan"/> by comparing a release with the game's Modules folder,
    /// without changing anything.
    /// </summary>
    internal sealed class InstallPlanner
    {
        private readonly UpdaterPaths _paths;
        private readonly FileHashes _hashes;
        private readonly IProcessProbe _processes;

        public InstallPlanner(UpdaterPaths paths, FileHashes hashes, IProcessProbe processes)
        {
            _paths = paths;
            _hashes = hashes;
            _processes = processes;
        }

        /// <summary>
        /// The plan to bring <paramref name="game"/> to <paramref name="release"/>. Files of
        /// <paramref name="previous"/> (the release installed last) that the new one no longer has are
        /// removed; any other file is left alone.
        /// </summary>
        public InstallPlan Build(ReleaseManifest release, ReleaseManifest previous, GameTarget game, string signatureStatus)
        {
            // Characters other than letters, digits, dots and hyphens in the release id become
            // underscores, so "1.4.0+r2" gives the folder "before-1.4.0_r2".
            var plan = new InstallPlan
            {
                Manifest = release,
                Game = game,
                SignatureStatus = signatureStatus,
                BackupPath = Path.Combine(_paths.BackupRoot, "before-" + string.Concat(release.ReleaseId.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_'))),
            };
            // Whole files already on this PC, by hash: a new file with the same hash is copied, not downloaded.
            var onDisk = new Dictionary<string, (string Path, bool Workshop)>();
            // Changed files are only collected in the first pass and resolved after every module
            // and removal has been seen. That way a file whose content sits in another module, or
            // in a file being removed, can still be copied rather than downloaded.
            var changed = new List<(ModulePlan Plan, ManifestFile File, string Current, string Workshop)>();
            var oldModules = previous?.Modules ?? new List<ManifestModule>();

            foreach (var m in release.Modules)
            {
                // ModuleFolder and Under throw InvalidDataException for an unsafe name, which
                // stops the whole plan.
                var folder = ModuleCopies.ModuleFolder(game.ModulesPath, m.Folder);
                var mp = new ModulePlan { Module = m, TargetFolder = folder, IsNewFolder = !Directory.Exists(folder) };
                var ws = ModuleCopies.WorkshopCopy(game, m);
                foreach (var f in m.Files)
                {
                    var current = ModuleCopies.Under(folder, f.Path);
                    string sha = File.Exists(current) ? _hashes.Of(current, false) : null;
                    // A missing file gives a null hash, which never equals the release's, so it
                    // falls through as an addition.
                    if (sha == f.Sha256) { mp.UnchangedFiles++; continue; }
                    // The existing content is registered under its own hash for other new files to
                    // copy; for each hash, the first path registered is kept.
                    if (sha == null) current = null;
                    else if (!onDisk.ContainsKey(sha)) onDisk[sha] = (current, false);
                    var wsFile = ws == null ? null : ModuleCopies.Under(ws, f.Path);
                    // The Workshop file is used only when its length equals the new file's size;
                    // otherwise wsFile becomes null and no pieces are taken from it either.
                    if (wsFile != null && File.Exists(wsFile) && new FileInfo(wsFile).Length == f.Size)
                    {
                        var wsSha = _hashes.Of(wsFile, false);
                        if (!onDisk.ContainsKey(wsSha)) onDisk[wsSha] = (wsFile, true);
                    }
                    else wsFile = null;
                    changed.Add((mp, f, current, wsFile));
                }
                // The previous release's module is found by folder name, ignoring case.
                var old = oldModules.FirstOrDefault(x => Same(x.Folder, m.Folder));
                if (old != null) PlanRemovals(mp, old, m, onDisk);
                plan.Modules.Add(mp);
            }
            // A module the installed release had and this one drops: its files go, the folder's other files stay.
            foreach (var old in oldModules.Where(o => !release.Modules.Any(m => Same(m.Folder, o.Folder))))
            {
                var folder = ModuleCopies.ModuleFolder(game.ModulesPath, old.Folder);
                // A dropped module whose folder is already gone needs nothing.
                if (!Directory.Exists(folder)) continue;
                var mp = new ModulePlan { Module = old, TargetFolder = folder };
                PlanRemovals(mp, old, null, onDisk);
                plan.Modules.Add(mp);
            }

            foreach (var c in changed)
            {
                var pf = new PlannedFile
                {
                    Kind = c.Current != null ? FileActionKind.Replace : FileActionKind.Add,
                    RelPath = c.File.Path.Replace('/', '\\'),
                    Size = c.File.Size,
                    OldSize = c.Current != null ? new FileInfo(c.Current).Length : 0,
                    File = c.File,
                };
                // When the new hash is anywhere on this PC, the whole file is copied and no piece
                // is matched.
                if (onDisk.TryGetValue(c.File.Sha256, out var copy))
                {
                    pf.Source = FileAction.CopyLocal;
                    pf.LocalSource = copy.Path;
                    pf.FromWorkshop = copy.Workshop;
                    if (copy.Workshop) plan.WorkshopReusedBytes += c.File.Size;
                }
                else
                {
                    // Pieces are looked for in the current file first, then in the Workshop file.
                    // For example, with 3 pieces, the current file holding piece 0 and the
                    // Workshop file holding pieces 0 and 2: piece 0 counts as local reuse, piece 2
                    // as Workshop bytes, piece 1 is downloaded, and the file is rebuilt.
                    var mine = MatchPieces(c.Current, c.File.Pieces);
                    var theirs = MatchPieces(c.Workshop, c.File.Pieces);
                    for (int i = 0; i < c.File.Pieces.Count; i++)
                    {
                        var p = c.File.Pieces[i];
                        var local = mine[i] ?? theirs[i];
                        pf.Chunks.Add(Tuple.Create(p, local));
                        if (local == null) continue;
                        if (mine[i] != null) { plan.ReusedLocalChunks++; plan.ReusedLocalBytes += p.Size; }
                        else { pf.FromWorkshop = true; plan.WorkshopReusedBytes += p.Size; }
                    }
                    pf.Source = pf.Chunks.Any(x => x.Item2 != null) ? FileAction.Rebuild : FileAction.Download;
                }
                // Every changed file, copied ones included, takes its full size in staging.
                plan.StagingBytes += pf.Size;
                c.Plan.Actions.Add(pf);
            }
            // Pieces already in the download cache (a cancelled try, a background pre-download) are not downloaded again.
            plan.Downloads = plan.PiecesToFetch()
                .Where(p => { var f = new FileInfo(Path.Combine(_paths.CacheDir, p.Sha256)); return !f.Exists || f.Length != p.Size; })
                .ToList();
            // The backup holds the current size of each replaced or removed file; additions have
            // nothing to back up.
            plan.BackupBytes = plan.Modules.SelectMany(m => m.Actions).Where(a => a.Kind != FileActionKind.Add).Sum(a => a.OldSize);
            AddIssues(plan);
            return plan;
        }

        private void PlanRemovals(ModulePlan mp, ManifestModule old, ManifestModule now, Dictionary<string, (string, bool)> onDisk)
        {
            // Without a new module every old file goes; otherwise only the paths the new module
            // lacks, compared ignoring case.
            foreach (var f in old.Files.Where(f => now == null || !now.Files.Any(n => Same(n.Path, f.Path))))
            {
                var path = ModuleCopies.Under(mp.TargetFolder, f.Path);
                if (!File.Exists(path)) continue;
                mp.Actions.Add(new PlannedFile { Kind = FileActionKind.Remove, RelPath = f.Path.Replace('/', '\\'), OldSize = new FileInfo(path).Length });
                // A file that moved to another path in the new release is copied rather than downloaded.
                var sha = _hashes.Of(path, false);
                // Registered after the Remove action so the file's content can still serve a new
                // path before it is deleted.
                if (!onDisk.ContainsKey(sha)) onDisk[sha] = (path, false);
            }
        }

        /// <summary>For each piece, where <paramref name="path"/> holds the same bytes at the same offset (null: not there).</summary>
        private static LocalPiece[] MatchPieces(string path, List<ManifestPiece> pieces)
        {
            var found = new LocalPiece[pieces.Count];
            // With no file, every entry stays null, meaning the piece is downloaded.
            if (path == null) return found;
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Each piece is checked only at its own offset, so bytes that shifted position in
                // the file are not found.
                for (int i = 0; i < pieces.Count; i++)
                    if (ReadPiece(f, pieces[i].Offset, pieces[i]) != null) found[i] = new LocalPiece { Path = path, Offset = pieces[i].Offset };
            }
            return found;
        }

        /// <summary>The bytes of <paramref name="p"/> in <paramref name="f"/> at <paramref name="offset"/>, or null when they are not there.</summary>
        internal static byte[] ReadPiece(Stream f, long offset, ManifestPiece p)
        {
            // A piece reaching past the end of the stream cannot be there.
            if (offset + p.Size > f.Length) return null;
            var buf = new byte[p.Size];
            f.Position = offset;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends; a short read or a wrong hash gives null.
            int got = 0, n;
            while (got < buf.Length && (n = f.Read(buf, got, buf.Length - got)) > 0) got += n;
            return got == buf.Length && Sha256Util.Of(buf) == p.Sha256 ? buf : null;
        }

        private void AddIssues(InstallPlan plan)
        {
            var modules = plan.Game.ModulesPath;
            // The unwritable-folder and running-game blockers are added even when the plan has no
            // changes.
            if (plan.Game.Writable == false)
                plan.Issues.Add(new PlanIssue { Severity = IssueSeverity.Blocker, Text = "Windows does not let the updater write in " + modules + ". Check that the folder is not read-only and that your antivirus allows the updater, or run the game from a folder you own." });
            var running = _processes.RunningGameProcesses();
            if (running.Count > 0)
                plan.Issues.Add(new PlanIssue { Severity = IssueSeverity.Blocker, Text = RunningProcessInfo.GameRunningText(running) });
            // With nothing to do, neither disk space nor the Workshop message matters.
            if (!plan.HasChanges) return;
            // Staging plus downloads is measured against the drive of the Modules folder. For
            // example, 800 MB staged plus 200 MB downloaded needs 1 GB, so 900 MB free adds a
            // blocker.
            long need = plan.StagingBytes + plan.DownloadBytes;
            try
            {
                var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(modules))).AvailableFreeSpace;
                if (free < need)
                    plan.Issues.Add(new PlanIssue { Severity = IssueSeverity.Blocker, Text = "The game's disk has " + Units.Bytes(free) + " free; the update needs " + Units.Bytes(need) + ". Free some space first." });
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                // An unknown drive (a network share) cannot be measured; the install itself reports a full disk.
            }
            if (plan.WorkshopReusedBytes > 0)
                plan.Issues.Add(new PlanIssue { Severity = IssueSeverity.Message, Text = "Some files are taken from your Steam Workshop copy of the mod instead of downloaded; the Workshop folder is only read." });
        }

        /// <summary>
        /// Folder and path names match with an ordinal comparison that ignores case.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
