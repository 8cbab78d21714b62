using System;
using System.IO;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Security;
using LotR.Releases.Model;

namespace Lotr.Updater.Core
{
    /// <summary>
    /// Everything the window and the headless run ask of the updater: find the game, check the
    /// release server, install, verify, and talk to the server. Its parts live in the UpdaterService.*.cs files.
    /// </summary>
    public sealed partial class UpdaterService
    {
        private readonly HttpFetch _http;
        private readonly IProcessProbe _processes;
        private readonly ILockingProcessFinder _locks;
        private readonly GameLocator _games;
        private readonly Func<DateTime> _utcNow;
        private readonly Random _random;
        private readonly object _installedGate = new object();
        private ReleaseManifest _installed;
        private bool _installedRead;

        /// <summary>
        /// A service for this start. Every argument after <paramref name="paths"/> may be null and
        /// then takes the real default: the log in <see cref="UpdaterPaths.LogDir"/>, a plain HTTP
        /// client, the verifier for <paramref name="config"/>, the system's process list, no lock
        /// lookup, the stores' game search, the system clock and a fresh random source.
        /// </summary>
        public UpdaterService(UpdaterConfig config, UpdaterPaths paths,
            UpdaterLog log = null, HttpFetch http = null, ReleaseVerifier verifier = null,
            IProcessProbe processes = null, ILockingProcessFinder locks = null,
            GameLocator games = null, Func<DateTime> utcNow = null, Random random = null)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Paths = paths ?? throw new ArgumentNullException(nameof(paths));
            Log = log ?? new UpdaterLog(paths.LogDir);
            _http = http ?? new HttpFetch();
            Verifier = verifier ?? new ReleaseVerifier(config);
            _processes = processes ?? new SystemProcessProbe();
            _locks = locks;
            _games = games ?? new GameLocator();
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _random = random ?? new Random();
            Endpoints = new ServerEndpoints(config.BaseUrl);
            State = UpdaterState.Load(paths.StateFile);
        }

        /// <summary>How this start is set up.</summary>
        public UpdaterConfig Config { get; }

        /// <summary>The updater's own folders.</summary>
        public UpdaterPaths Paths { get; }

        /// <summary>The log; any thread may write to it.</summary>
        public UpdaterLog Log { get; }

        /// <summary>The player's settings and what is remembered between starts; <see cref="SaveState"/> writes it.</summary>
        public UpdaterState State { get; }

        /// <summary>The release server's URL layout.</summary>
        public ServerEndpoints Endpoints { get; }

        /// <summary>The release signature check and its trusted keys.</summary>
        public ReleaseVerifier Verifier { get; }

        /// <summary>Writes <see cref="State"/> to its file.</summary>
        public void SaveState() => State.Save(Paths.StateFile);

        // Where the manifest of the release installed last is kept.
        private string InstalledManifestFile => Path.Combine(Paths.Home, "installed-release.json");

        /// <summary>The release installed last on this PC, or null when none is recorded.</summary>
        public ReleaseManifest InstalledManifest
        {
            get
            {
                // Read once and then kept: the window asks for it on every repaint, and a reader holding
                // the file open would make the replace in RecordInstalled fail on Windows.
                lock (_installedGate)
                {
                    if (_installedRead) return _installed;
                    // An unreadable record counts as nothing installed; the next check plans a full install.
                    _installed = JsonFile.Read<ReleaseManifest>(InstalledManifestFile);
                    _installedRead = true;
                    return _installed;
                }
            }
        }

        /// <summary>Records <paramref name="m"/> as installed, for the next check.</summary>
        internal void RecordInstalled(ReleaseManifest m)
        {
            lock (_installedGate)
            {
                JsonFile.Write(InstalledManifestFile, m);
                _installed = m;
                _installedRead = true;
            }
            State.InstalledReleaseId = m.ReleaseId;
            State.PendingReleaseId = null;
            SaveState();
        }
    }
}
