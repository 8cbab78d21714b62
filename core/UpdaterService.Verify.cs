/*
 * Checks the installed release against the game folder on a worker thread and returns a report of
 * matching, missing, altered and extra files, plus other copies of the same modules. VerifyAsync
 * walks every file of the installed manifest, hashes each one and removes the Windows
 * internet-zone stream along the way. ExtraFiles and FindDuplicates then look for files and
 * folders the manifest does not list. The engine is started and the game located first, so an
 * interrupted install is recovered before any file is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Planning;
using LotR.Releases.Model;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        /// <summary>
        /// Re-reads every installed mod file and compares it with the installed release, removes
        /// Windows' "downloaded from the internet" mark, looks for other copies of our modules and
        /// plans the repair.
        /// </summary>
        public Task<VerifyReport> VerifyAsync(IProgress<string> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Runs before the game folder is read, so an install cut short by a crash is
                // undone or finished first rather than reported as different files.
                StartEngine();
                // Searches only when no game is in use yet; the second null check then fails with
                // that search's message.
                if (Game == null) LocateGame();
                if (Game == null) throw new InvalidOperationException("The game was not found: " + LastSearch?.Message);
                var m = InstalledManifest ?? throw new InvalidOperationException("No installed release is recorded on this PC: check for updates and install it first.");
                var report = new VerifyReport();
                // The total is used only in the progress text; for example, modules of 40 and 70
                // files give "of 110".
                int total = m.Modules.Sum(x => x.Files.Count);
                foreach (var mod in m.Modules)
                {
                    var folder = ModuleCopies.ModuleFolder(Game.ModulesPath, mod.Folder);
                    foreach (var f in mod.Files)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Checked counts every file, missing ones included, and progress is
                        // reported at 50, 100 and so on, so fewer than 50 files send no progress
                        // at all.
                        if (++report.Checked % 50 == 0) progress?.Report("Checked " + report.Checked + " of " + total + " files…");
                        var path = ModuleCopies.Under(folder, f.Path);
                        // A missing file is listed as folder/path and is neither hashed nor
                        // counted in Ok.
                        if (!File.Exists(path)) { report.Missing.Add(mod.Folder + "/" + f.Path); continue; }
                        // The mark is removed before the hash comparison, so a file whose content
                        // differs loses its mark too.
                        if (ClearMarkOfTheWeb(path)) report.MarkOfTheWebCleared++;
                        if (_hashes.Of(path, reread: true) == f.Sha256) report.Ok++;
                        else report.Modified.Add(mod.Folder + "/" + f.Path);
                    }
                    // Each module folder is searched for unlisted files only after all of its
                    // listed files are checked.
                    report.Extra.AddRange(ExtraFiles(mod, folder));
                }
                report.Duplicates.AddRange(FindDuplicates(m));
                // The hashes were just read again, so the planner's view is exactly what was found.
                report.RepairPlan = Planner.Build(m, m, Game, "The release installed on this PC (its signature was checked when it was installed).");
                Log.Info("Verify: " + report.Ok + " of " + report.Checked + " files correct, " + report.Missing.Count + " missing, " + report.Modified.Count + " different, "
                         + report.Extra.Count + " extra, " + report.MarkOfTheWebCleared + " internet marks removed, " + report.Duplicates.Count + " other copies.");
                return report;
            }, ct);
        }

        /// <summary>The NTFS stream Windows adds to downloaded files; a DLL carrying it may be refused.</summary>
        private static string MarkOfTheWebPath(string file)
        {
            var p = Path.GetFullPath(file) + ":Zone.Identifier";
            // When the separator is not a backslash, the full path with the stream suffix is used
            // as it is.
            if (Path.DirectorySeparatorChar != '\\') return p;
            // .NET Framework refuses a colon past the drive letter unless the path has the \\?\ form.
            return p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p : p.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
        }

        private static bool ClearMarkOfTheWeb(string file)
        {
            var mark = MarkOfTheWebPath(file);
            // Returns false when there is no mark, so the report counts only marks that were
            // actually deleted.
            if (!File.Exists(mark)) return false;
            File.Delete(mark);
            return true;
        }

        private static IEnumerable<string> ExtraFiles(ManifestModule mod, string folder)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            // Manifest paths are turned to forward slashes and compared without case, so
            // "Data\a.xml" and "data/A.xml" count as the same file.
            var ours = new HashSet<string>(mod.Files.Select(f => f.Path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
            // Each found path is cut to its part below the module folder; anything under the
            // engine's staging folder is not reported.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/'))
                .Where(rel => !ours.Contains(rel) && !rel.StartsWith(InstallEngine.StagingName + "/", StringComparison.Ordinal))
                .Select(rel => mod.Folder + "/" + rel);
        }

        private IEnumerable<DuplicateCopy> FindDuplicates(ReleaseManifest m)
        {
            foreach (var mod in m.Modules)
            {
                var ours = Path.GetFullPath(ModuleCopies.ModuleFolder(Game.ModulesPath, mod.Folder));
                // A folder counts as another copy when its full path differs from our module
                // folder but its module id matches, both compared without case.
                foreach (var dir in Directory.GetDirectories(Game.ModulesPath))
                    if (!string.Equals(Path.GetFullPath(dir), ours, StringComparison.OrdinalIgnoreCase) && string.Equals(ModuleCopies.IdOf(dir), mod.Id, StringComparison.OrdinalIgnoreCase))
                        yield return new DuplicateCopy { Id = mod.Id, Path = dir, Where = "another folder in the game's Modules", Advice = "Tick only one copy in the launcher, or remove the other one." };
                foreach (var w in ModuleCopies.WorkshopCopies(Game, mod))
                {
                    // The Workshop page link is built only when the item id is all digits;
                    // otherwise it stays null.
                    yield return new DuplicateCopy
                    {
                        Id = mod.Id, Path = w.Root, Where = "Steam Workshop", IsWorkshop = true,
                        WorkshopPageUrl = w.ItemId.All(char.IsDigit) ? "steam://url/CommunityFilePage/" + w.ItemId : null,
                        Advice = mod.DisplayName() + " is also subscribed on the Steam Workshop (" + w.Root + "). The launcher lists both: tick only the one in Modules, or unsubscribe from the Workshop item.",
                    };
                }
            }
        }
    }
}
