using System;
using System.Diagnostics;
using System.IO;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>What a swap or a rollback did.</summary>
    public sealed class SwapOutcome
    {
        private SwapOutcome(bool swapped, string message, string relaunchExe)
        {
            Swapped = swapped;
            Message = message;
            RelaunchExe = relaunchExe;
        }

        /// <summary>True when the installed exe was replaced.</summary>
        public bool Swapped { get; }

        /// <summary>What happened, for the log.</summary>
        public string Message { get; }

        /// <summary>The exe to start after a swap; null when nothing was swapped.</summary>
        public string RelaunchExe { get; }

        /// <summary>Nothing was swapped, because of <paramref name="message"/>.</summary>
        public static SwapOutcome None(string message) => new SwapOutcome(false, message, null);

        internal static SwapOutcome Done(string message, string relaunchExe) => new SwapOutcome(true, message, relaunchExe);
    }

    /// <summary>
    /// Puts a staged updater build in place of the installed one, keeping the installed one parked
    /// beside it as <see cref="UpdaterPaths.PreviousExe"/>, and turns that back. Every step is a
    /// rename: Windows lets a running exe be renamed but not overwritten, and the running copy is
    /// always one of the files moved. Throws <see cref="IOException"/> or
    /// <see cref="UnauthorizedAccessException"/> when a file cannot be moved.
    /// </summary>
    public static class SelfUpdateSwap
    {
        /// <summary>
        /// Swaps the pending update in when there is a valid one newer than
        /// <paramref name="runningVersion"/> and <paramref name="runningExe"/> is the installed copy
        /// (any other copy leaves it for the installed one). A pending update that is not newer is
        /// dropped.
        /// </summary>
        public static SwapOutcome ApplyPending(UpdaterPaths paths, string runningExe, string runningVersion, IUpdaterLog log)
        {
            var pending = PendingSelfUpdate.Load(paths);
            if (pending == null) return SwapOutcome.None("No updater update is waiting.");
            if (!File.Exists(paths.InstalledExe) || !UpdaterPaths.SamePath(runningExe, paths.InstalledExe))
                return SwapOutcome.None("Updater " + pending.Version + " waits for the installed copy (" + paths.InstalledExe + ") to start.");
            if (AppVersions.Compare(pending.Version, runningVersion) <= 0)
            {
                // This build is already as new (installed some other way): the staged one is of no use.
                PendingSelfUpdate.Clear(paths);
                log?.Write(LogLevel.Info, "Dropped the staged updater " + pending.Version + ": this one (" + runningVersion + ") is not older.");
                return SwapOutcome.None("The staged updater " + pending.Version + " is not newer than " + runningVersion + ".");
            }

            DeleteLeftovers(paths);
            // The copy parked by the last update goes first: only one previous copy is kept.
            DeletePrevious(paths);
            File.Move(paths.InstalledExe, paths.PreviousExe);
            try
            {
                File.Move(pending.ExePath, paths.InstalledExe);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Never leave the folder without an installed exe: the running copy goes back.
                File.Move(paths.PreviousExe, paths.InstalledExe);
                throw;
            }
            try { File.WriteAllText(VersionFileOf(paths), runningVersion ?? ""); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The swap is done; without the note the parked copy's file version is read instead.
            }
            // The staged exe has been moved, so a record left behind no longer loads.
            TryDelete(PendingSelfUpdate.RecordOf(paths));
            var msg = "Updated the updater from " + runningVersion + " to " + pending.Version;
            log?.Write(LogLevel.Info, msg + "; " + runningVersion + " is kept as " + paths.PreviousExe + ".");
            return SwapOutcome.Done(msg, paths.InstalledExe);
        }

        /// <summary>Puts the parked previous copy back at <see cref="UpdaterPaths.InstalledExe"/>; not swapped when none is kept.</summary>
        public static SwapOutcome Rollback(UpdaterPaths paths, IUpdaterLog log)
        {
            if (!File.Exists(paths.PreviousExe)) return SwapOutcome.None("No previous updater is kept to go back to.");
            var back = PreviousVersion(paths);
            DeleteLeftovers(paths);
            string discarded = null;
            if (File.Exists(paths.InstalledExe))
            {
                // The build being turned back may be the one running, which cannot be deleted yet:
                // it is renamed aside and deleted now or by a later swap.
                discarded = Path.Combine(paths.AppDir, DiscardedPrefix + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Move(paths.InstalledExe, discarded);
            }
            try
            {
                File.Move(paths.PreviousExe, paths.InstalledExe);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (discarded != null) File.Move(discarded, paths.InstalledExe);
                throw;
            }
            TryDelete(VersionFileOf(paths));
            if (discarded != null) TryDelete(discarded);
            var msg = "Went back to the previous updater" + (back != null ? " " + back : "");
            log?.Write(LogLevel.Warn, msg + ".");
            return SwapOutcome.Done(msg, paths.InstalledExe);
        }

        /// <summary>The version of the parked previous copy, or null when none is kept (or its version cannot be read).</summary>
        public static string PreviousVersion(UpdaterPaths paths)
        {
            if (!File.Exists(paths.PreviousExe)) return null;
            try
            {
                // The swap writes down the version it parked; reading it back needs no PE header.
                var file = VersionFileOf(paths);
                if (File.Exists(file))
                {
                    var v = SelfInstallPolicy.NormalizeFileVersion(File.ReadAllText(file));
                    if (v != null) return v;
                }
                return SelfInstallPolicy.NormalizeFileVersion(FileVersionInfo.GetVersionInfo(paths.PreviousExe).FileVersion);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }

        private const string DiscardedPrefix = "LotRMPUpdater.discarded-";

        // Beside the parked copy, so both go together.
        private static string VersionFileOf(UpdaterPaths paths) => paths.PreviousExe + ".version";

        private static void DeletePrevious(UpdaterPaths paths)
        {
            if (File.Exists(paths.PreviousExe)) File.Delete(paths.PreviousExe);
            TryDelete(VersionFileOf(paths));
        }

        // Builds turned back earlier, once nothing runs from them any more.
        private static void DeleteLeftovers(UpdaterPaths paths)
        {
            if (!Directory.Exists(paths.AppDir)) return;
            foreach (var f in Directory.GetFiles(paths.AppDir, DiscardedPrefix + "*.exe")) TryDelete(f);
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
