using System;
using System.IO;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>
    /// The ticket a swap leaves for the build it put in place. That build counts its starts on it
    /// and deletes it once its window is up; one that never gets that far within
    /// <see cref="MaxStarts"/> starts is turned back to the previous copy.
    /// </summary>
    public sealed class SelfUpdateProbation
    {
        /// <summary>How many starts a new build gets to prove itself.</summary>
        public const int MaxStarts = 3;

        /// <summary>What a start of the installed copy does about the ticket.</summary>
        public enum Verdict
        {
            /// <summary>No ticket for this build: nothing to do.</summary>
            CarryOn,
            /// <summary>This build has not proved itself yet: count this start.</summary>
            OnProbation,
            /// <summary>This build used up its starts without proving itself: go back to the previous copy.</summary>
            RollBack,
        }

        /// <summary>The version that was swapped in.</summary>
        public string Version { get; set; }

        /// <summary>The version it replaced, when known.</summary>
        public string PreviousVersion { get; set; }

        /// <summary>Starts counted so far.</summary>
        public int Starts { get; set; }

        /// <summary>When the swap happened (UTC, round-trip form).</summary>
        public string SwappedAtUtc { get; set; }

        /// <summary>The ticket file; the copy that swapped waits for it to disappear.</summary>
        public static string FileOf(UpdaterPaths paths) => Path.Combine(paths.Home, "self-update-probation.json");

        /// <summary>The ticket, or null when there is none (or it cannot be read: that proves nothing either way, and the build carries on).</summary>
        public static SelfUpdateProbation Load(UpdaterPaths paths) => JsonFile.Read<SelfUpdateProbation>(FileOf(paths));

        /// <summary>Writes the ticket; throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.</summary>
        public void Save(UpdaterPaths paths) => JsonFile.Write(FileOf(paths), this);

        /// <summary>Deletes the ticket. Never throws: it is called on the way out of failures.</summary>
        public static void Clear(UpdaterPaths paths)
        {
            try { if (File.Exists(FileOf(paths))) File.Delete(FileOf(paths)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The verdict for a start of <paramref name="runningVersion"/>: on probation while its
        /// ticket has fewer than <see cref="MaxStarts"/> starts, then rolled back when a previous
        /// copy exists. A ticket for another version, or none, means carry on.
        /// </summary>
        public static Verdict AtStart(SelfUpdateProbation p, string runningVersion, bool previousExeExists)
        {
            // The same comparison MarkReady uses to clear the ticket, so a ticket it would not
            // clear is never counted.
            if (p == null || !string.Equals(p.Version, runningVersion, StringComparison.OrdinalIgnoreCase)) return Verdict.CarryOn;
            if (p.Starts < MaxStarts) return Verdict.OnProbation;
            // With nothing to go back to, a build that struggles is still better than none.
            return previousExeExists ? Verdict.RollBack : Verdict.CarryOn;
        }
    }

    /// <summary>How the copy that swapped waits for the new one to prove itself.</summary>
    public static class HealthWait
    {
        /// <summary>How often the ticket is looked at.</summary>
        public const int PollMilliseconds = 250;

        /// <summary>
        /// True as soon as the ticket is gone (the new copy got its window up). False after
        /// <paramref name="timeout"/>, or when the child exited and the ticket is still there
        /// <paramref name="graceAfterExit"/> later (a child may exit because it handed over to
        /// another copy, which then deletes the ticket).
        /// </summary>
        public static bool WaitHealthy(Func<bool> ticketStillThere, Func<bool> childExited, TimeSpan timeout,
            TimeSpan graceAfterExit, Func<TimeSpan> elapsed, Action<int> sleep)
        {
            TimeSpan? exitedAt = null;
            while (true)
            {
                if (!ticketStillThere()) return true;
                var now = elapsed();
                if (exitedAt == null && childExited()) exitedAt = now;
                if (exitedAt != null && now - exitedAt.Value >= graceAfterExit) return false;
                if (now >= timeout) return false;
                sleep(PollMilliseconds);
            }
        }
    }
}
