/*
 * Fetches the channel's release and its signature, verifies the signature on the raw bytes, parses
 * the manifest and compares it with the game's mod files, returning a CheckResult. A server offer
 * older than the installed release stops the check with RollbackOffered set, unless AcceptRollback
 * has stored that release id in State. A successful check then updates State through Remember: it
 * records the installed release, clears the pending one, or sets a new pending release and
 * schedules its pre-download.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Planning;
using Lotr.Updater.Core.Schedule;
using LotR.Releases.Model;
using Newtonsoft.Json;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        // Hashes of the game's mod files, kept for this start so the checks every few minutes do not re-read them.
        private readonly FileHashes _hashes = new FileHashes();

        /// <summary>
        /// A new planner is built on each use, but they all share _hashes, so hashes read by one
        /// check are reused by the next.
        /// </summary>
        private InstallPlanner Planner => new InstallPlanner(Paths, _hashes, _processes);

        /// <summary>
        /// Fetches the channel's release, checks its signature and compares it with the game's mod
        /// files. Never throws for a server, signature or file problem: the result carries the message.
        /// </summary>
        public async Task<CheckResult> CheckAsync(IProgress<string> status, CancellationToken ct)
        {
            StartEngine();
            // The game is searched for only while none is known; LastSearch then explains a failed
            // search.
            if (Game == null) { status?.Report("Looking for the game…"); LocateGame(); }
            if (Game == null) return new CheckResult { Error = "The game was not found.", ErrorDetail = LastSearch?.Message };
            var channel = ServerEndpoints.Channel(State.Channel);
            byte[] bytes;
            string sig;
            // Both fetches share one catch, so a failure of either gives the same result, and a
            // 404 is reported as the channel having no release yet.
            try
            {
                status?.Report("Asking the release server…");
                bytes = await _http.GetBytesAsync(Endpoints.Manifest(channel), ct).ConfigureAwait(false);
                sig = await _http.GetStringAsync(Endpoints.ManifestSignature(channel), ct).ConfigureAwait(false);
            }
            catch (HttpFetchException e)
            {
                Log.Warn("Check failed: " + e.Message);
                return new CheckResult
                {
                    Error = e.StatusCode == 404 ? "The server has no release on the " + channel + " channel yet."
                          : "The release server could not be reached. Check your connection and try again in a moment.",
                    ErrorDetail = e.Message,
                };
            }

            // The signature is checked on the exact fetched bytes before anything is parsed.
            var signature = Verifier.Verify(bytes, sig);
            if (!signature.Valid)
            {
                Log.Warn("Release refused: " + signature.Message);
                return new CheckResult { Signature = signature, Error = "Could not check: the release on the server failed its signature check, so it was not used.", ErrorDetail = signature.Message };
            }
            ReleaseManifest m;
            try
            {
                m = ReleaseManifest.Parse(Encoding.UTF8.GetString(bytes));
                // A manifest without a release id counts as unreadable, since the rollback guard
                // and Remember compare releases by that id.
                if (string.IsNullOrEmpty(m?.ReleaseId)) throw new InvalidDataException("The manifest has no release id.");
            }
            catch (Exception e) when (e is JsonException || e is InvalidDataException)
            {
                return new CheckResult { Signature = signature, Error = "Could not check: the release on the server is unreadable.", ErrorDetail = PlayerErrors.Technical(e) };
            }

            var installed = InstalledManifest;
            // Only an installed release newer than the offer triggers this, and an id equal to
            // AcceptedRollbackId lets the older release through to planning.
            if (installed != null && ReleaseIds.Compare(m.ReleaseId, installed.ReleaseId) < 0 && State.AcceptedRollbackId != m.ReleaseId)
            {
                Log.Warn("The server offers " + m.ReleaseId + ", older than the installed " + installed.ReleaseId + ".");
                // The result carries no plan, so nothing is installed until the player accepts the
                // rollback.
                return new CheckResult
                {
                    Manifest = m, Signature = signature, RollbackOffered = true,
                    Error = "The server now offers release " + m.ReleaseId + ", older than your " + installed.ReleaseId + ". The team may have withdrawn an update: go back to it only if they asked you to.",
                };
            }

            status?.Report("Comparing your mod files with the release…");
            InstallPlan plan;
            // Only read and data errors become a result; any other exception leaves CheckAsync.
            try { plan = Planner.Build(m, installed, Game, signature.Message); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                Log.Warn("Check could not read the mod files: " + e.Message);
                return new CheckResult { Manifest = m, Signature = signature, Error = "Could not check: your mod files could not be read.", ErrorDetail = PlayerErrors.Technical(e) };
            }
            Remember(m, installed, plan);
            Log.Info("Check: release " + m.ReleaseId + (plan.HasChanges ? ", update available (" + Units.Bytes(plan.DownloadBytes) + " to download)" : ", up to date") + ".");
            return new CheckResult { Plan = plan, Manifest = m, Signature = signature };
        }

        /// <summary>Accepts the server's older release <paramref name="releaseId"/>; the next check plans it.</summary>
        public void AcceptRollback(string releaseId)
        {
            // Saved at once, so the acceptance holds for the next check even after a restart.
            State.AcceptedRollbackId = releaseId;
            SaveState();
            Log.Info("Going back to release " + releaseId + " was accepted.");
        }

        private void Remember(ReleaseManifest m, ReleaseManifest installed, InstallPlan plan)
        {
            // With changes and a pending id already equal to this release, nothing is saved, so
            // checks every few minutes keep the pre-download due time already set.
            try
            {
                // A folder that already matches the release is that release, however it got there.
                if (!plan.HasChanges && installed?.ReleaseId != m.ReleaseId) RecordInstalled(m);
                else if (!plan.HasChanges && State.PendingReleaseId != null) { State.PendingReleaseId = null; State.PreDownloadDueUtc = null; SaveState(); }
                else if (plan.HasChanges && State.PendingReleaseId != m.ReleaseId)
                {
                    State.PendingReleaseId = m.ReleaseId;
                    PreDownloadPolicy.Schedule(State, _utcNow(), _random);
                    SaveState();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A state that cannot be saved is only logged: the plan is still returned.
                Log.Warn("Could not save the check's outcome: " + e.Message);
            }
        }
    }
}
