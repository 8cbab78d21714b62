using Lotr.Updater.Core.SelfUpdate;

namespace Lotr.Updater.Core
{
    public sealed partial class UpdaterService
    {
        private SelfUpdater _selfUpdate;

        /// <summary>The updater's own update: check, download and the staged build.</summary>
        public SelfUpdater SelfUpdate => _selfUpdate ?? (_selfUpdate = new SelfUpdater(Config, Paths, Endpoints, Verifier, _http, Log));
    }
}
