using System;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Planning;
using Lotr.Updater.Core.Schedule;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        private readonly object _engineLock = new object();
        private InstallEngine _engine;

        /// <summary>The install engine (also used by the uninstall dialog to delete the mod folders).</summary>
        public InstallEngine Engine
        {
            get { StartEngine(); return _engine; }
        }

        // The first use of the engine at each start undoes (or finishes) an install that a crash or a
        // power loss cut short, before anything reads the game folder.
        private void StartEngine()
        {
            lock (_engineLock)
            {
                if (_engine != null) return;
                _engine = new InstallEngine(Paths, _http, Endpoints, Log, _processes, _locks);
                _engine.Recover(rethrow: false);
            }
        }

        /// <summary>
        /// Installs <paramref name="plan"/> and records its release as installed; returns the folder
        /// that keeps the replaced files. A cancel (<see cref="OperationCanceledException"/>) or a
        /// failure leaves the game folder as it was; what was downloaded is kept for the next try.
        /// </summary>
        public async Task<string> InstallAsync(InstallPlan plan, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            var backup = await Engine.InstallAsync(plan, progress, ct).ConfigureAwait(false);
            RecordInstalled(plan.Manifest);
            return backup;
        }

        /// <summary>
        /// Downloads the pending update into the cache once its random delay has passed (see
        /// <see cref="PreDownloadPolicy"/>) and pre-download is on; never touches the game folder.
        /// True when the download is complete.
        /// </summary>
        public async Task<bool> PreDownloadIfDueAsync(CheckResult latest, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            var plan = latest?.Plan;
            if (plan == null || !plan.HasChanges || !State.PreDownload) return false;
            var due = PreDownloadPolicy.DueUtc(State);
            if (due != null && due.Value > _utcNow()) return false;
            await Engine.DownloadAsync(plan.PiecesToFetch(), progress, ct).ConfigureAwait(false);
            Log.Info("Release " + plan.Manifest.ReleaseId + " is downloaded in the background; installing it takes seconds.");
            return true;
        }
    }
}
