using System;
using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Core.Schedule
{
    /// <summary>
    /// When the background pre-download of a new release may start: each PC waits a random delay after
    /// the release is first seen, so the players do not all hit the server in the same minute.
    /// </summary>
    public static class PreDownloadPolicy
    {
        /// <summary>The longest random delay.</summary>
        public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(60);

        /// <summary>When the pending release may be pre-downloaded; null when nothing is pending or no time was drawn.</summary>
        public static DateTime? DueUtc(UpdaterState state)
        {
            return string.IsNullOrEmpty(state.PendingReleaseId) ? null : state.PreDownloadDueUtc;
        }

        /// <summary>Draws the delay for a release first seen at <paramref name="nowUtc"/> and stores its due time in <paramref name="state"/>.</summary>
        internal static void Schedule(UpdaterState state, DateTime nowUtc, Random random)
        {
            state.PreDownloadDueUtc = nowUtc.AddSeconds(random.NextDouble() * MaxDelay.TotalSeconds);
        }
    }
}
