using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Planning;
using LotR.Releases.Hashing;
using LotR.Releases.Install;
using LotR.Releases.Model;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.Install
{
    /// <summary>
    /// Carries out an <see cref="InstallPlan"/>: downloads the pieces into the cache, builds and checks
    /// every new file in each module's <c>.lotr-staging</c> folder, and only then swaps them in, with a
    /// journal on disk so an install cut short (failure, crash, power loss) is undone.
    /// </summary>
    public sealed class InstallEngine
    {
        internal const string StagingName = ".lotr-staging";
        private const int Parallel = 4;

        private readonly UpdaterPaths _paths;
        private readonly HttpFetch _http;
        private readonly ServerEndpoints _endpoints;
        private readonly UpdaterLog _log;
        private readonly IProcessProbe _processes;
        private readonly ILockingProcessFinder _locks;

        internal InstallEngine(UpdaterPaths paths, HttpFetch http, ServerEndpoints endpoints, UpdaterLog log, IProcessProbe processes, ILockingProcessFinder locks)
        {
            _paths = paths;
            _http = http;
            _endpoints = endpoints;
            _log = log;
            _processes = processes;
            _locks = locks;
        }

        private string JournalFile => Path.Combine(_paths.Home, "install-journal.json");

        // What the swap is about to do, written before it starts so the next start can undo or finish it.
        private sealed class Journal
        {
            public bool Committed { get; set; }
            public string BackupPath { get; set; }
            public List<Entry> Entries { get; set; } = new List<Entry>();
            public List<string> StagingDirs { get; set; } = new List<string>();
            public List<string> NewDirs { get; set; } = new List<string>();
        }

        // One file: the new copy waits at Staged (null for a removal); the old one is moved to Aside.
        private sealed class Entry
        {
            public string Target { get; set; }
            public string Staged { get; set; }
            public string Aside { get; set; }
            public string BackupAs { get; set; }
        }

        /// <summary>Deletes the release's module folders under <paramref name="modulesPath"/>, and nothing else.</summary>
        public void RemoveModules(ReleaseManifest manifest, string modulesPath)
        {
            foreach (var m in manifest.Modules)
            {
                string dir;
                // The uninstall dialog reports an InvalidOperationException; an unsafe name is one.
                try { dir = ModuleCopies.ModuleFolder(modulesPath, m.Folder); }
                catch (InvalidDataException e) { throw new InvalidOperationException(e.Message, e); }
                if (!Directory.Exists(dir)) continue;
                ForceDelete(dir);
                _log.Info("Deleted the mod folder " + dir);
            }
        }

        /// <summary>
        /// Fetches the pieces not yet in the cache, a few at a time, waiting while the server has no
        /// free slot. A cancel keeps what was fetched.
        /// </summary>
        internal async Task DownloadAsync(List<ManifestPiece> pieces, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(_paths.CacheDir);
            var todo = new ConcurrentQueue<ManifestPiece>(pieces.Where(p => ReadCached(p) == null));
            long total = todo.Sum(p => p.Size), done = 0;
            var clock = Stopwatch.StartNew();
            void Report() => progress?.Report(new EngineProgress
            {
                Phase = EnginePhase.Downloading, Done = Interlocked.Read(ref done), Total = total,
                Fraction = total == 0 ? 1 : (double)Interlocked.Read(ref done) / total,
                BytesPerSecond = clock.Elapsed.TotalSeconds > 0.2 ? Interlocked.Read(ref done) / clock.Elapsed.TotalSeconds : 0,
            });
            Report();
            var failures = new ConcurrentQueue<Exception>();
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                async Task Worker()
                {
                    try
                    {
                        while (!stop.IsCancellationRequested && todo.TryDequeue(out var p))
                        {
                            await FetchAsync(p, progress, stop.Token).ConfigureAwait(false);
                            Interlocked.Add(ref done, p.Size);
                            Report();
                        }
                    }
                    catch (Exception e)
                    {
                        // One failure stops the others; the first real one is what the player hears about.
                        if (!(e is OperationCanceledException)) failures.Enqueue(e);
                        stop.Cancel();
                    }
                }
                await Task.WhenAll(Enumerable.Range(0, Parallel).Select(_ => Task.Run(Worker))).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            if (failures.TryDequeue(out var first)) ExceptionDispatchInfo.Capture(first).Throw();
        }

        private string CachePath(ManifestPiece p) => Path.Combine(_paths.CacheDir, p.Sha256);

        /// <summary>The piece from the cache, or null when it is not there intact.</summary>
        private byte[] ReadCached(ManifestPiece p)
        {
            var file = CachePath(p);
            if (!File.Exists(file) || new FileInfo(file).Length != p.Size) return null;
            var bytes = File.ReadAllBytes(file);
            return Sha256Util.Of(bytes) == p.Sha256 ? bytes : null;
        }

        private async Task<byte[]> FetchAsync(ManifestPiece p, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            byte[] bytes;
            while (true)
            {
                try
                {
                    bytes = await _http.GetBytesAsync(_endpoints.Piece(p.Sha256), ct).ConfigureAwait(false);
                    break;
                }
                catch (HttpFetchException e) when (e.StatusCode == 429 || e.StatusCode == 503)
                {
                    // The server has no free slot: wait as long as it asks (within reason) and try again.
                    var wait = TimeSpan.FromSeconds(Math.Min(60, Math.Max(1, (e.RetryAfter ?? TimeSpan.FromSeconds(5)).TotalSeconds)));
                    progress?.Report(new EngineProgress { Phase = EnginePhase.Queue, Message = "Every download slot on the server is taken; trying again in " + wait.TotalSeconds.ToString("0") + " s." });
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
            }
            if (bytes.Length != p.Size || Sha256Util.Of(bytes) != p.Sha256)
                throw new InvalidDataException("A downloaded piece (" + p.Sha256.Substring(0, 12) + ") did not match its hash.");
            AtomicFile.WriteAllBytes(CachePath(p), bytes);
            return bytes;
        }

        /// <summary>Installs <paramref name="plan"/> and returns the backup folder of the replaced files.</summary>
        internal async Task<string> InstallAsync(InstallPlan plan, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            Recover(rethrow: true);
            EnsureGameClosed();
            var work = plan.Modules.SelectMany(m => m.Actions.Select(a => (Module: m, Action: a))).ToList();
            var newDirs = NewDirs(work);
            var journal = new Journal { BackupPath = plan.BackupPath, NewDirs = newDirs };

            await DownloadAsync(plan.PiecesToFetch(), progress, ct).ConfigureAwait(false);
            try
            {
                int i = 0;
                foreach (var w in work)
                {
                    ct.ThrowIfCancellationRequested();
                    var staging = Path.Combine(w.Module.TargetFolder, StagingName);
                    if (!journal.StagingDirs.Contains(staging)) journal.StagingDirs.Add(staging);
                    var e = new Entry
                    {
                        Target = ModuleCopies.Under(w.Module.TargetFolder, w.Action.RelPath),
                        Aside = ModuleCopies.Under(Path.Combine(staging, "old"), w.Action.RelPath),
                        BackupAs = ModuleCopies.Under(Path.Combine(plan.BackupPath, Path.GetFileName(w.Module.TargetFolder)), w.Action.RelPath),
                    };
                    if (w.Action.Kind != FileActionKind.Remove)
                    {
                        e.Staged = ModuleCopies.Under(Path.Combine(staging, "new"), w.Action.RelPath);
                        await BuildAsync(w.Action, e.Staged, progress, ct).ConfigureAwait(false);
                    }
                    journal.Entries.Add(e);
                    progress?.Report(new EngineProgress { Phase = EnginePhase.Preparing, Fraction = (double)++i / work.Count, Message = w.Action.RelPath });
                }
                EnsureGameClosed();
                foreach (var e in journal.Entries.Where(x => File.Exists(x.Target))) EnsureNotLocked(e.Target);
            }
            catch
            {
                // Nothing in the game folder changed yet: only the temporary files go.
                CleanUp(journal);
                throw;
            }

            AtomicFile.WriteAllText(JournalFile, JsonConvert.SerializeObject(journal));
            try
            {
                for (int i = 0; i < journal.Entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var e = journal.Entries[i];
                    if (File.Exists(e.Target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(e.Aside));
                        MoveAside(e.Target, e.Aside);
                    }
                    if (e.Staged != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(e.Target));
                        File.Move(e.Staged, e.Target);
                    }
                    progress?.Report(new EngineProgress { Phase = EnginePhase.Swapping, Fraction = (double)(i + 1) / journal.Entries.Count, Message = "Putting the new files in place" });
                }
            }
            catch (Exception failure)
            {
                _log.Error("Install stopped while putting files in place: " + failure.Message + ". Putting the old files back.");
                try { Undo(journal, fromJournalFile: false); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    throw new RollbackIncompleteException("Some old files could not be put back (" + e.Message + ").", failure);
                }
                throw;
            }

            // The swap is done: from here on a crash finishes the install instead of undoing it.
            if (journal.Entries.Any(e => File.Exists(e.Aside)) && Directory.Exists(_paths.BackupRoot))
                foreach (var old in Directory.GetDirectories(_paths.BackupRoot)) DeleteTree(old);
            journal.Committed = true;
            AtomicFile.WriteAllText(JournalFile, JsonConvert.SerializeObject(journal));
            progress?.Report(new EngineProgress { Phase = EnginePhase.Finishing, Fraction = 0.5, Message = "Keeping the replaced files in " + plan.BackupPath });
            Finish(journal);
            try { foreach (var f in Directory.GetFiles(_paths.CacheDir)) File.Delete(f); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { _log.Warn("The download cache could not be emptied: " + e.Message); }
            progress?.Report(new EngineProgress { Phase = EnginePhase.Done, Fraction = 1 });
            _log.Info("Installed release " + plan.Manifest.ReleaseId + " (" + journal.Entries.Count + " files changed).");
            return plan.BackupPath;
        }

        /// <summary>Builds one new file at <paramref name="staged"/> and checks its hash.</summary>
        private async Task BuildAsync(PlannedFile a, string staged, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            if (a.Source == FileAction.CopyLocal && File.Exists(a.LocalSource))
            {
                File.Copy(a.LocalSource, staged, true);
                if (Sha256Util.OfFile(staged) == a.File.Sha256) return;
                // The local copy changed since the check: build the file from its pieces instead.
            }
            var chunks = a.Chunks.Count > 0 ? a.Chunks : a.File.Pieces.Select(p => Tuple.Create(p, (LocalPiece)null)).ToList();
            using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (var c in chunks)
                {
                    var bytes = ReadLocal(c.Item2, c.Item1) ?? ReadCached(c.Item1) ?? await FetchAsync(c.Item1, progress, ct).ConfigureAwait(false);
                    output.Write(bytes, 0, bytes.Length);
                }
            }
            if (Sha256Util.OfFile(staged) != a.File.Sha256)
                throw new InvalidDataException("The new " + a.RelPath + " did not match the release after it was built.");
        }

        private static byte[] ReadLocal(LocalPiece local, ManifestPiece p)
        {
            if (local == null || !File.Exists(local.Path)) return null;
            using (var f = new FileStream(local.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return InstallPlanner.ReadPiece(f, local.Offset, p);
        }

        // The folders the install creates, parents first, so an undo can take them away again.
        private static List<string> NewDirs(List<(ModulePlan Module, PlannedFile Action)> work)
        {
            var dirs = new List<string>();
            foreach (var w in work.Where(x => x.Action.Kind != FileActionKind.Remove))
            {
                var chain = new List<string>();
                for (var d = Path.GetDirectoryName(ModuleCopies.Under(w.Module.TargetFolder, w.Action.RelPath)); d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d))
                    chain.Insert(0, d);
                dirs.AddRange(chain.Where(d => !dirs.Contains(d)));
            }
            return dirs;
        }

        private void EnsureGameClosed()
        {
            var running = _processes.RunningGameProcesses();
            if (running.Count > 0)
                throw new InvalidOperationException(RunningProcessInfo.GameRunningText(running));
        }

        // Opening a file for ourselves alone fails when another program holds it, before anything moved.
        private void EnsureNotLocked(string path)
        {
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
            catch (IOException e) when (!(e is FileNotFoundException)) { throw InUse(path, e); }
        }

        private void MoveAside(string target, string aside)
        {
            try { File.Move(target, aside); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var inUse = InUse(target, e);
                if (inUse.Holders.Length > 0 || PlayerErrors.Classify(e) == ProblemKind.FileInUse) throw inUse;
                throw;
            }
        }

        private FileInUseException InUse(string path, Exception e)
        {
            var holders = _locks?.WhoLocks(new[] { path }) ?? new RunningProcessInfo[0];
            return new FileInUseException(path, holders.Select(h => h.Name).Distinct().ToArray(), e);
        }

        /// <summary>
        /// Undoes an install the journal shows was cut short before its swap ended, or finishes one cut
        /// short after. Called once per start before anything looks at the game folder.
        /// </summary>
        internal void Recover(bool rethrow)
        {
            if (!File.Exists(JournalFile)) return;
            try
            {
                var j = JsonConvert.DeserializeObject<Journal>(File.ReadAllText(JournalFile));
                if (j.Committed) { _log.Info("Finishing the install that was cut short after its files were in place."); Finish(j); }
                else { _log.Warn("An install was cut short: putting the old files back."); Undo(j, fromJournalFile: true); }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                _log.Error("The install cut short could not be undone yet (" + e.Message + "); it is tried again at the next start.");
                if (rethrow) throw new RollbackIncompleteException("An earlier install cut short could not be undone.", e);
            }
        }

        // Reverse order: each file put back as it was, the new ones taken away.
        private void Undo(Journal j, bool fromJournalFile)
        {
            // Another start may already have undone it; undoing twice would delete the restored files.
            if (!fromJournalFile && !File.Exists(JournalFile)) return;
            foreach (var e in Enumerable.Reverse(j.Entries))
            {
                if (e.Staged != null && !File.Exists(e.Staged) && File.Exists(e.Target)) File.Delete(e.Target);
                if (File.Exists(e.Aside)) File.Move(e.Aside, e.Target);
            }
            File.Delete(JournalFile);
            CleanUp(j);
            _log.Info("The old files are back in place.");
        }

        // After the swap: the replaced files become the backup, then the temporary files go.
        private void Finish(Journal j)
        {
            foreach (var e in j.Entries.Where(x => File.Exists(x.Aside)))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(e.BackupAs));
                    if (File.Exists(e.BackupAs)) File.Delete(e.BackupAs);
                    File.Move(e.Aside, e.BackupAs);
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
                {
                    // The install itself is complete; only this file's backup is lost.
                    _log.Warn("Could not keep " + e.Target + " in the backup: " + x.Message);
                }
            }
            File.Delete(JournalFile);
            CleanUp(j);
        }

        private void CleanUp(Journal j)
        {
            foreach (var s in j.StagingDirs.Where(Directory.Exists)) DeleteTree(s);
            foreach (var d in Enumerable.Reverse(j.NewDirs))
                if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        }

        // A read-only file would stop the delete halfway.
        private static void ForceDelete(string dir)
        {
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }

        private void DeleteTree(string dir)
        {
            try { ForceDelete(dir); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { _log.Warn("Could not delete " + dir + ": " + e.Message); }
        }
    }
}
