/*
 * Drives the updater window: it finds the game, checks the release server, shows and installs
 * plans, verifies files, sends support logs, keeps the updater itself up to date and paints the
 * Home status panel. Slow work runs on the service through Task.Run, and results come back to the
 * UI thread through awaits and Progress<T> callbacks. The Busy flag is shared by almost every
 * command and is what stops two operations from overlapping. Two dispatcher timers drive the rest:
 * one flushes log lines every 250 ms, the other ticks once a second for the countdown, scheduled
 * checks and the automatic restart into a staged updater. Nearly every state change ends in
 * RefreshLook, which rebuilds the Home panel from the same fields the other pages use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LotR.Releases.Model;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.News;
using Lotr.Updater.Core.Planning;
using Lotr.Updater.Core.Schedule;
using Lotr.Updater.Core.Security;
using Lotr.Updater.Core.SelfUpdate;
using Lotr.Updater.Platform;

namespace Lotr.Updater.ViewModels
{
    /// <summary>
    /// Must be created on the UI thread, because the constructor captures the current dispatcher
    /// and the timers are bound to it; StartAsync is then called once to begin work.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Owns the game lookup, checks, installs, state and log; every page reads from it.
        /// </summary>
        private readonly UpdaterService _svc;
        private readonly Dispatcher _ui;
        private readonly StartOptions _options;
        private readonly DispatcherTimer _clock;
        /// <summary>
        /// Set only while a cancellable install or pre-download runs, and cleared to null in their
        /// finally blocks; CancelCommand is enabled only while it is non-null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Result of the most recent update check; null until the first check ends. Read by the
        /// review, update, launch and Home logic.
        /// </summary>
        private CheckResult _latest;
        /// <summary>
        /// The plan currently on the Plan page; InstallAsync installs this one, not _latest.Plan,
        /// so a repair plan can be installed the same way.
        /// </summary>
        private InstallPlan _shownPlan;
        private readonly StartupRegistration _startup;
        /// <summary>
        /// Release id of the last tray notice, so each release is announced at most once.
        /// </summary>
        private string _notifiedRelease;
        /// <summary>
        /// DateTime.MaxValue means no automatic check is scheduled; Tick compares UtcNow against
        /// it, so nothing fires until the first CheckAsync sets a real time.
        /// </summary>
        private DateTime _nextAutoCheckUtc = DateTime.MaxValue;
        private Page _page;
        private bool _busy;
        private string _busyText, _gameTitle = "Looking for Bannerlord…";
        private string _statusKind = "checking", _statusTitle = "Checking…";
        private bool _rollbackOffered;
        public ObservableCollection<ModuleRow> Modules { get; } = new ObservableCollection<ModuleRow>();
        /// <summary>
        /// Same MaxValue convention: a non-forced self-update check still runs while this holds
        /// MaxValue, and afterwards it only runs once the stored time has passed.
        /// </summary>
        private DateTime _nextSelfUpdateCheckUtc = DateTime.MaxValue;

        public MainViewModel(StartOptions options)
        {
            _options = options;
            // The dispatcher of the thread running the constructor; RefreshLook and both timers
            // use it to get back onto that thread.
            _ui = Dispatcher.CurrentDispatcher;
            // Three-part version, for example 1.4.2, taken from the assembly and passed to the
            // config and self-install.
            AppVersion = typeof(MainViewModel).Assembly.GetName().Version.ToString(3);

            var cfg = new UpdaterConfig { AppVersion = AppVersion, CurrentExe = Program.ExePath };
            UpdaterPaths paths;
            // Dev mode swaps in the server, fixed game folder, trusted keys and home folder from
            // the start options; otherwise the default per-user paths are used.
            if (options.Dev)
            {
                cfg.Dev = true;
                cfg.BaseUrl = options.Server;
                cfg.FixedGamePath = options.Game;
                cfg.TrustedKeysPem.AddRange(options.TrustPem);
                paths = new UpdaterPaths(options.Home);
            }
            else
            {
                paths = UpdaterPaths.Default();
            }
            // Only the lock finder is supplied here; every other optional collaborator is passed
            // as null.
            _svc = new UpdaterService(cfg, paths, null, null, null, null, new RestartManagerLockFinder(), null, null, null);
            // In dev mode the Startup shortcut goes to a test folder under the app home, so
            // toggling the setting never touches the real Startup folder.
            _startup = new StartupRegistration(
                options.Dev ? Path.Combine(paths.Home, "startup-folder-test") : StartupRegistration.UserStartupFolder,
                paths.InstalledExe, new ComShortcutWriter());

            // Log lines can be raised on worker threads, so they only go into a concurrent queue
            // here; FlushLog moves them into the text on the UI thread.
            _svc.Log.Line += l => { _pendingLog.Enqueue(l); };
            // Background priority and a 250 ms interval batch many log lines into one LogText
            // update instead of one change notification per line.
            _logFlush = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
                delegate { FlushLog(); }, _ui);
            _logFlush.Start();

            IsDev = options.Dev;

            // The command parameter is a page name string, for example "Support", parsed into the
            // Page enum; an unknown name makes Enum.Parse throw.
            NavigateCommand = new RelayCommand(p => Page = (Page)Enum.Parse(typeof(Page), p.ToString()));
            // The returned task is not awaited; CheckAsync reports its own errors through the
            // status fields.
            CheckCommand = new RelayCommand(() => CheckAsync(userAsked: true), () => !Busy && HasGame);
            // Review reopens the plan from the latest check, titled with the release label.
            ReviewCommand = new RelayCommand(() => { if (_latest?.Plan != null) ShowPlan(_latest.Plan, "Update to " + ReleaseLabel(_latest.Manifest)); }, () => !Busy && _latest?.Plan != null && _latest.Plan.HasChanges);
            // Install needs a shown plan that has changes and is not blocked, so it cannot run
            // from a stale or empty plan.
            InstallCommand = new RelayCommand(() => InstallAsync(), () => !Busy && _shownPlan != null && _shownPlan.HasChanges && !_shownPlan.IsBlocked);
            // Cancel only signals the token; the running operation itself handles the
            // OperationCanceledException and resets the state.
            CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => Busy && _cts != null);
            LaunchCommand = new RelayCommand(Launch, () => HasGame && !Busy);
            VerifyCommand = new RelayCommand(() => VerifyAsync(), () => !Busy && HasGame);
            RepairCommand = new RelayCommand(() => { if (_repairPlan != null) ShowPlan(_repairPlan, "Repair my install"); }, () => !Busy && _repairPlan != null && _repairPlan.HasChanges);
            // Needs a non-empty log so nothing empty is uploaded.
            SendSupportCommand = new RelayCommand(() => SendSupportAsync(), () => !Busy && !string.IsNullOrEmpty(SupportLog));
            // Clipboard access can fail when another process holds the clipboard, so the error is
            // logged and the player gets a hint instead of an exception.
            CopyLogCommand = new RelayCommand(() =>
            {
                try { Clipboard.SetText(SupportLog ?? ""); SupportStatus = "The log is in your clipboard."; }
                catch (Exception e) { _svc.Log.Warn("Clipboard: " + e.Message); SupportStatus = "The clipboard is busy (another program is using it). Try again in a moment."; }
            });
            // The parameter names the problem source ("install", "verify" or anything else for the
            // status), see OpenReport.
            ReportProblemCommand = new RelayCommand(p => OpenReport(p as string), _ => !Busy);
            // Enabled only once a support code has been received from SendSupportAsync.
            CopySupportCodeCommand = new RelayCommand(() =>
            {
                try { Clipboard.SetText(SupportCode ?? ""); SupportStatus = "Code copied. Paste it in your Discord ticket."; }
                catch (Exception e) { _svc.Log.Warn("Clipboard: " + e.Message); SupportStatus = "The clipboard is busy. Select the code and copy it by hand."; }
            }, () => !string.IsNullOrEmpty(SupportCode));
            RefreshLogCommand = new RelayCommand(RefreshSupportLog);
            OpenLogsCommand = new RelayCommand(() => OpenFolder(_svc.Paths.LogDir));
            OpenBackupCommand = new RelayCommand(() => OpenFolder(_svc.Paths.BackupRoot));
            OpenLinkCommand = new RelayCommand(p => OpenWorkshopPage(p as string));
            OpenModulesCommand = new RelayCommand(() => { if (_svc.Game != null) OpenFolder(_svc.Game.ModulesPath); });
            // Browsing is off in dev mode because the game path is fixed by the start options.
            BrowseGameCommand = new RelayCommand(BrowseGame, () => !Busy && !IsDev);
            // Accepting a rollback records the release id with the service, hides the offer and
            // runs a fresh user check so the older release is planned.
            AcceptRollbackCommand = new RelayCommand(() =>
            {
                if (_latest?.Manifest == null) return;
                _svc.AcceptRollback(_latest.Manifest.ReleaseId);
                RollbackOffered = false;
                CheckAsync(true);
            }, () => !Busy && RollbackOffered);
            // Manual restart into a staged updater; TickSelfUpdate uses the same method with
            // automatic set to true.
            RestartToUpdateCommand = new RelayCommand(() => RestartToUpdate(automatic: false), () => !Busy && CanRestartToUpdate);
            // Enabled only when a previous updater version is known, which the property reports
            // only for the installed copy.
            RollbackUpdaterCommand = new RelayCommand(RollbackUpdater, () => !Busy && PreviousUpdaterVersion != null);
            UninstallCommand = new RelayCommand(() =>
            {
                var w = new UninstallWindow(_options) { Owner = Application.Current.MainWindow };
                w.ShowDialog();
            });

            // One-second UI tick; it is started only at the end of StartAsync, so scheduled checks
            // wait until the game has been located.
            _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, delegate { Tick(); }, _ui);
            // Fills the next-battle fields at once so the window has text before the first tick.
            UpdateCountdown();
            FillAbout();
        }

        public UpdaterService Service { get { return _svc; } }
        public event Action<string, string> TrayNotification;
        public event Action RestartRequested;
        public bool InTray { get; set; }

        /// <summary>
        /// The currently shown page; setting it raises change notification through Set.
        /// </summary>
        public Page Page
        {
            get { return _page; }
            // Entering the Support page rebuilds the log so it shows the latest lines.
            set { if (Set(ref _page, value) && value == Page.Support) RefreshSupportLog(); }
        }
        public bool IsDev { get; }
        public string AppVersion { get; }
        /// <summary>
        /// Null outside dev mode, so a bound banner can be hidden on null.
        /// </summary>
        public string DevBanner
        {
            get { return IsDev ? "DEV MODE — local test server " + _options.Server + " · fake game " + _options.Game : null; }
        }
        /// <summary>
        /// Shared guard for checks, installs, verify, pre-download and support sends; most
        /// CanExecute predicates test it.
        /// </summary>
        public bool Busy
        {
            get { return _busy; }
            // A change re-evaluates every command and repaints Home, since both depend on Busy.
            set { if (Set(ref _busy, value)) { CommandRequery(); RefreshLook(); } }
        }
        public string BusyText { get { return _busyText; } set { Set(ref _busyText, value); } }

        public RelayCommand NavigateCommand { get; }
        public RelayCommand CheckCommand { get; }
        public RelayCommand ReviewCommand { get; }
        public RelayCommand InstallCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand LaunchCommand { get; }
        public RelayCommand VerifyCommand { get; }
        public RelayCommand RepairCommand { get; }
        public RelayCommand SendSupportCommand { get; }
        public RelayCommand ReportProblemCommand { get; }
        public RelayCommand CopySupportCodeCommand { get; }
        public RelayCommand CopyLogCommand { get; }
        public RelayCommand RefreshLogCommand { get; }
        public RelayCommand OpenLogsCommand { get; }
        public RelayCommand OpenBackupCommand { get; }
        public RelayCommand OpenModulesCommand { get; }
        public RelayCommand BrowseGameCommand { get; }
        public RelayCommand UninstallCommand { get; }
        public RelayCommand OpenLinkCommand { get; }
        public RelayCommand AcceptRollbackCommand { get; }
        public RelayCommand RestartToUpdateCommand { get; }
        public RelayCommand RollbackUpdaterCommand { get; }

        public bool RollbackOffered { get { return _rollbackOffered; } set { Set(ref _rollbackOffered, value); } }

        /// <summary>
        /// Asks WPF to re-run all CanExecute predicates; needed because many conditions depend on
        /// plain fields that raise no notification.
        /// </summary>
        static void CommandRequery()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        // ---------------- Home ----------------

        public bool HasGame { get { return _hasGame; } set { Set(ref _hasGame, value); } } bool _hasGame;
        public string GameTitle { get { return _gameTitle; } set { Set(ref _gameTitle, value); } }
        public string GameStore { get { return _gameStore; } set { Set(ref _gameStore, value); } } string _gameStore;
        public string GamePath { get { return _gamePath; } set { Set(ref _gamePath, value); } } string _gamePath;
        /// <summary>
        /// The note also appears as the Home warning, so a change repaints Home.
        /// </summary>
        public string GameNote { get { return _gameNote; } set { if (Set(ref _gameNote, value)) RefreshLook(); } } string _gameNote;

        /// <summary>
        /// StatusKind takes the values "checking", "ok", "missing", "update", "error" and "paused";
        /// RefreshLook picks the Home layout from it.
        /// </summary>
        public string StatusKind { get { return _statusKind; } set { if (Set(ref _statusKind, value)) RefreshLook(); } }
        public string StatusTitle { get { return _statusTitle; } set { if (Set(ref _statusTitle, value)) RefreshLook(); } }
        public string StatusDetail { get { return _statusDetail; } set { if (Set(ref _statusDetail, value)) RefreshLook(); } } string _statusDetail;

        public string ReleaseNotes { get { return _releaseNotes; } set { Set(ref _releaseNotes, value); } } string _releaseNotes;
        public string SignatureText { get { return _signatureText; } set { Set(ref _signatureText, value); } } string _signatureText;
        public string TickHint { get { return _tickHint; } set { Set(ref _tickHint, value); } } string _tickHint;
        public string LaunchHint { get { return _launchHint; } set { Set(ref _launchHint, value); } } string _launchHint;
        public string LastCheck { get { return _lastCheck; } set { Set(ref _lastCheck, value); } } string _lastCheck;

        public string Countdown { get { return _countdown; } set { Set(ref _countdown, value); } } string _countdown;
        public string NextBattle { get { return _nextBattle; } set { Set(ref _nextBattle, value); } } string _nextBattle;
        public bool BattleSoon { get { return _battleSoon; } set { Set(ref _battleSoon, value); } } bool _battleSoon;

        /// <summary>
        /// Runs every second on the UI thread: countdown first, then a scheduled update check when
        /// idle and due, then the updater self-update schedule.
        /// </summary>
        void Tick()
        {
            UpdateCountdown();
            // Skipped while busy or without a game; the next tick tries again because
            // _nextAutoCheckUtc is left unchanged.
            if (!Busy && HasGame && DateTime.UtcNow >= _nextAutoCheckUtc) CheckAsync(userAsked: false);
            TickSelfUpdate();
        }

        /// <summary>
        /// Fills the next-battle text, countdown and BattleSoon from the muster list fetched with
        /// the site news, which is null until that fetch succeeds.
        /// </summary>
        void UpdateCountdown()
        {
            var now = DateTime.UtcNow;
            // The next event is computed in UTC and shown both in the Paris zone of EventSchedule
            // and in the PC's local zone.
            var next = EventSchedule.Next(now, _siteMusters);
            var paris = TimeZoneInfo.ConvertTimeFromUtc(next.StartUtc, EventSchedule.Paris);
            var local = next.StartUtc.ToLocalTime();
            var english = CultureInfo.GetCultureInfo("en-GB");
            // The local time is appended only when it differs from Paris time by more than a
            // minute; for a player whose clock is one hour behind Paris, 20:00 Paris time gets "
            // (19:00 on your clock)".
            NextBattle = paris.ToString("dddd d MMMM", english) + " · " + paris.ToString("HH:mm", english) + " Paris time"
                         + (Math.Abs((local - paris).TotalMinutes) > 1 ? " (" + local.ToString("HH:mm", english) + " on your clock)" : "");
            Countdown = EventSchedule.Countdown(now, _siteMusters);
            // True when the next event starts in under six hours.
            BattleSoon = next.StartUtc - now < TimeSpan.FromHours(6);
        }

        // ---------------- Startup ----------------

        public async Task StartAsync()
        {
            // The log is pruned with an argument of 30 right after the start line.
            _svc.Log.Info("LotRMPUpdater " + AppVersion + " started" + (IsDev ? " in DEV mode against " + _options.Server : "") + ".");
            _svc.Log.Prune(30);
            // Self-install runs in normal mode, and in dev mode only when the dev self-install
            // option is set; it is also skipped while a tour folder is given.
            if (!IsDev || _options.DevSelfInstall)
            {
                if (_options.TourDir == null) await Task.Run(delegate
                {
                    return SelfInstall.Ensure(_svc.Paths, AppVersion, _svc.Log, SelfInstall.TargetsFor(_options, _svc.Paths));
                });
            }

            // The game search runs off the UI thread with Busy set, so commands stay disabled and
            // the wait text shows meanwhile.
            Busy = true;
            BusyText = "Looking for Bannerlord…";
            try
            {
                // Busy is cleared in finally so a failed search still leaves the window usable;
                // the exception itself still propagates to the caller.
                await Task.Run(delegate { return _svc.LocateGame(); });
            }
            finally
            {
                Busy = false;
            }
            // Order matters: the game fields must be set before ShowInstalled and the launcher
            // card, which test HasGame.
            RefreshGame();
            ShowInstalled();
            _clock.Start();
            // Forced so the first self-update check ignores the schedule; it is not awaited and
            // runs alongside the first update check.
            CheckSelfUpdateAsync(force: true);
            // Without a game no check runs; the player is sent to pick the folder instead.
            if (HasGame) await CheckAsync(false);
        }

        /// <summary>
        /// Copies the located game, or the search failure, into the Home and Settings fields.
        /// </summary>
        void RefreshGame()
        {
            var g = _svc.Game;
            HasGame = g != null;
            if (g == null)
            {
                GameTitle = "Bannerlord not found";
                GameStore = null;
                GamePath = null;
                // The search message may be null, in which case only the Settings hint remains.
                GameNote = (_svc.LastSearch?.Message ?? "") + " Use Settings › Game folder to pick it.";
                StatusKind = "error"; StatusTitle = "Waiting for the game folder"; StatusDetail = null;
                return;
            }
            GameTitle = "Mount & Blade II: Bannerlord " + (g.GameVersion ?? "(version unknown)");
            GameStore = g.StoreLabel;
            GamePath = g.Root;
            // Writable is compared with false, so an unknown value (null) shows no warning.
            GameNote = g.Writable == false ? "Windows does not let this app write in the Modules folder. See Update plan for what to do." : null;
            GamePathSetting = g.Root;
            // The launch hint depends on the store the game was found in.
            LaunchHint = g.Store == LotR.GameDetection.GameStore.Steam ? "Opens Bannerlord through Steam (official launcher)."
                       : g.Store == LotR.GameDetection.GameStore.Epic ? "Opens Bannerlord through the Epic Games Launcher."
                       : "Opens the official Bannerlord launcher.";
        }

        /// <summary>
        /// Rebuilds the installed-module list and everything derived from the manifests: the tick
        /// hint, the launcher card, the news and the Home panel.
        /// </summary>
        void ShowInstalled()
        {
            Modules.Clear();
            var mine = _svc.InstalledManifest;
            if (mine != null)
                foreach (var m in mine.Modules)
                    Modules.Add(new ModuleRow { Name = m.DisplayName(), Version = m.Version, Detail = "Modules\\" + m.Folder + " · " + Units.Bytes(m.TotalSize) });

            // The release from the latest check wins over the installed one, so the hint names the
            // modules the player will have after updating.
            var release = _latest?.Manifest ?? mine;
            // Modules with the role "admin-client" are left out; core modules come first here (the
            // Home banner lists them last).
            var wanted = release == null ? new List<string>()
                : release.Modules.Where(x => !string.Equals(x.Role, "admin-client", StringComparison.Ordinal))
                         .OrderBy(x => x.IsCore() ? 0 : 1).Select(x => x.DisplayName()).ToList();
            // With one module "A" the hint says "tick A"; with two it says "tick A and B".
            TickHint = wanted.Count == 0 ? null : "In the Bannerlord launcher's Multiplayer tab, tick " + Join(wanted) + " (or click \"Tick them in the launcher for me\" on Play: it changes the launcher's list only when you ask).";
            RefreshLauncherCard();
            RefreshNews();
            RefreshLook();
        }

        /// <summary>
        /// Plural(1, "file") gives "1 file" and Plural(3, "file") gives "3 files"; zero also takes
        /// the plural.
        /// </summary>
        static string Plural(int n, string word) { return n + " " + word + (n == 1 ? "" : "s"); }
        /// <summary>
        /// Joins with commas and a final "and": ["A", "B", "C"] becomes "A, B and C". Callers pass
        /// non-empty lists.
        /// </summary>
        static string Join(IReadOnlyList<string> xs)
        {
            return xs.Count == 1 ? xs[0] : string.Join(", ", xs.Take(xs.Count - 1)) + " and " + xs[xs.Count - 1];
        }
        /// <summary>
        /// Each module as name and version, joined by " + "; empty text for a null manifest.
        /// </summary>
        static string ReleaseLabel(ReleaseManifest m)
        {
            return m == null ? "" : string.Join(" + ", m.Modules.Select(x => x.DisplayName() + " " + x.Version));
        }

        // ---------------- Check ----------------

        public async Task CheckAsync(bool userAsked)
        {
            // Returns at once when busy or without a game, so timer ticks and button clicks cannot
            // start a second check.
            if (Busy || !HasGame) return;
            Busy = true;
            StatusKind = "checking";
            StatusTitle = "Checking for updates…";
            StatusDetail = null;
            // Created on the UI thread, so Progress<T> posts the status text back to that thread.
            var status = new Progress<string>(s => BusyText = s);
            try
            {
                // The service call runs on a worker thread with no cancellation token, so a check
                // cannot be cancelled.
                _latest = await Task.Run(() => _svc.CheckAsync(status, CancellationToken.None));
                ApplyCheck(_latest);
                // A server notice is fetched only after a failed check that is not a rollback
                // offer; a notice then replaces the error status with a paused one.
                if (_latest.Error != null && !_latest.RollbackOffered)
                {
                    var notice = await _svc.FetchServerNoticeAsync(CancellationToken.None);
                    if (notice != null) ApplyNotice(notice);
                }
                // Site news is fetched only after a good check and is not awaited.
                if (_latest.Error == null) LoadSiteNewsAsync();
                // Only automatic checks pre-download; a check the player asked for leaves
                // downloading to the plan.
                if (_latest.Error == null && _latest.Plan.HasChanges && !userAsked) await PreDownloadAsync();
            }
            finally
            {
                Busy = false;
                BusyText = null;
                // Runs even when the check throws, so a failure still schedules the next attempt.
                var now = DateTime.UtcNow;
                var nextBattle = EventSchedule.Next(now, _siteMusters).StartUtc;
                // Automatic checks every 20 minutes when the next event is less than 12 hours
                // away, otherwise every 120 minutes.
                _nextAutoCheckUtc = now.AddMinutes(nextBattle - now < TimeSpan.FromHours(12) ? 20 : 120);
                // A notice overrides that interval: the check lands two minutes after its end time
                // (or 20 minutes ahead when it has none), clamped to between 10 and 120 minutes. A
                // notice ending in 45 minutes gives 47; one ending in 5 gives 10.
                if (Notice != null)
                {
                    // Both ends of the clamp are computed from the same now, so the window is
                    // exactly 10 to 120 minutes.
                    var until = Notice.UntilUtc.HasValue ? Notice.UntilUtc.Value.AddMinutes(2) : now.AddMinutes(20);
                    _nextAutoCheckUtc = until < now.AddMinutes(10) ? now.AddMinutes(10)
                                      : until > now.AddMinutes(120) ? now.AddMinutes(120) : until;
                }
            }
            // The tray is told once per release, only while the window is in the tray and
            // pre-download is off; with pre-download on, PreDownloadAsync sends its own notice.
            if (_latest?.Plan != null && _latest.Plan.HasChanges && InTray && !_svc.State.PreDownload && _notifiedRelease != _latest.Manifest.ReleaseId)
            {
                _notifiedRelease = _latest.Manifest.ReleaseId;
                TrayNotification?.Invoke("LotR MP Event: update available", ReleaseLabel(_latest.Manifest) + ". Click to review it (nothing is installed without your click).");
            }
            // Not forced, so the self-update check runs only when its schedule allows.
            await CheckSelfUpdateAsync(userAsked);
        }

        // ---------------- Self-update ----------------

        string _updaterUpdateText;
        /// <summary>
        /// True when a staged updater can be started from the installed copy.
        /// </summary>
        bool _canRestartToUpdate;
        /// <summary>
        /// Guards against two self-update checks overlapping, since the timer and CheckAsync both
        /// start them.
        /// </summary>
        bool _selfUpdateRunning;
        /// <summary>
        /// Version of the downloaded updater waiting to be installed, used in the messages and the
        /// restart counter.
        /// </summary>
        string _stagedUpdaterVersion;
        /// <summary>
        /// Time of a pending automatic restart, or null when none is counted down.
        /// </summary>
        DateTime? _autoRestartAtUtc;
        /// <summary>
        /// Delay shown to the player before an automatic restart while the window is visible; in
        /// the tray it is zero.
        /// </summary>
        private static readonly TimeSpan AutoRestartNotice = TimeSpan.FromSeconds(8);

        /// <summary>
        /// UpdaterUpdateReady is derived from this text, so its change is raised with it.
        /// </summary>
        public string UpdaterUpdateText { get { return _updaterUpdateText; } set { if (Set(ref _updaterUpdateText, value)) Raise("UpdaterUpdateReady"); } }
        public bool UpdaterUpdateReady { get { return _updaterUpdateText != null; } }
        public bool CanRestartToUpdate { get { return _canRestartToUpdate; } set { if (Set(ref _canRestartToUpdate, value)) CommandRequery(); } }

        /// <summary>
        /// Uses an already-staged update when there is one, otherwise asks the server and downloads
        /// any offer; then offers the restart and reschedules.
        /// </summary>
        private async Task CheckSelfUpdateAsync(bool force = false)
        {
            // A running check or a tour folder stops it at once.
            if (_selfUpdateRunning || _options.TourDir != null) return;
            // While the schedule holds MaxValue a non-forced call still goes through; afterwards
            // it waits until the stored time.
            if (!force && DateTime.UtcNow < _nextSelfUpdateCheckUtc && _nextSelfUpdateCheckUtc != DateTime.MaxValue) return;
            _selfUpdateRunning = true;
            var failed = false;
            try
            {
                var su = _svc.SelfUpdate;
                var pending = su.Pending;
                if (pending == null)
                {
                    // The channel and the skipped version are passed, so a version the player
                    // rolled away from is not offered again.
                    var offer = await Task.Run(() => su.CheckAsync(_svc.State.Channel, _svc.State.SkippedUpdaterVersion, CancellationToken.None));
                    if (offer != null)
                        pending = await Task.Run(() => su.DownloadAsync(offer, null, CancellationToken.None));
                }
                if (pending != null)
                {
                    // Restarting into the update is only possible from the installed copy; any
                    // other copy picks it up the next time it is started from the shortcuts.
                    var installedCopy = SelfInstall.IsRunningInstalledCopy(_svc.Paths);
                    _stagedUpdaterVersion = pending.Version;
                    CanRestartToUpdate = installedCopy;
                    // While an automatic restart is counted down its message is kept, so this text
                    // does not overwrite it.
                    if (!_autoRestartAtUtc.HasValue)
                        UpdaterUpdateText = "A new version of this updater (" + pending.Version + ") is downloaded and checked. "
                            + (installedCopy ? "It installs itself as soon as nothing is running; the current one is kept so you can go back."
                                             : "It is used the next time you start the app from the Start menu or the Desktop.");
                }
            }
            catch (Exception e) when (e is SelfUpdateException || e is HttpFetchException || e is HttpRequestException
                                      || e is IOException || e is UnauthorizedAccessException || e is TaskCanceledException)
            {
                failed = true;
                _svc.Log.Warn("Updater self-update: " + e.Message);
            }
            finally
            {
                _selfUpdateRunning = false;
                // The next check comes 30 minutes after a failure and 2 hours after a success.
                _nextSelfUpdateCheckUtc = DateTime.UtcNow.Add(failed ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(2));
                CommandRequery();
            }
        }

        /// <summary>
        /// Second half of the self-update flow: it runs scheduled checks and restarts into a staged
        /// updater once the app has stayed idle.
        /// </summary>
        void TickSelfUpdate()
        {
            if (_options.TourDir != null) return;
            var now = DateTime.UtcNow;
            // Started without being awaited; _selfUpdateRunning keeps later ticks from starting
            // another.
            if (!_selfUpdateRunning && _nextSelfUpdateCheckUtc != DateTime.MaxValue && now >= _nextSelfUpdateCheckUtc) CheckSelfUpdateAsync();
            // Idle means no operation, no self-update check and no open plan, so a restart never
            // interrupts the player reviewing changes.
            var idle = !Busy && !_selfUpdateRunning && Page != Page.Plan;
            // AutoRestartAllowed stops automatic restarts into a version that has already been
            // tried twice.
            if (CanRestartToUpdate && idle && AutoRestartAllowed(_stagedUpdaterVersion))
            {
                // The first idle tick only sets the deadline and tells the player; the restart
                // happens on a later tick.
                if (!_autoRestartAtUtc.HasValue)
                {
                    // In the tray the deadline is now, so the next tick restarts; otherwise the
                    // player gets eight seconds of notice.
                    _autoRestartAtUtc = now.Add(InTray ? TimeSpan.Zero : AutoRestartNotice);
                    UpdaterUpdateText = "Updating the updater to " + _stagedUpdaterVersion + "… it restarts in a few seconds.";
                    _svc.Log.Info("Updater " + _stagedUpdaterVersion + " is ready; restarting into it" + (InTray ? " (tray)." : " in " + AutoRestartNotice.TotalSeconds + " s."));
                    return;
                }
                // Reached on each later tick while conditions hold; a tick after the deadline
                // restarts.
                if (now >= _autoRestartAtUtc.Value) RestartToUpdate(automatic: true);
            }
            else if (_autoRestartAtUtc.HasValue && !(CanRestartToUpdate && idle))
            {
                // If the app stops being idle during the countdown, the countdown is dropped and
                // the message goes back to waiting; a later idle tick starts a new countdown.
                _autoRestartAtUtc = null;
                UpdaterUpdateText = "A new version of this updater (" + _stagedUpdaterVersion + ") is ready. It installs itself as soon as nothing is running.";
            }
        }

        /// <summary>
        /// Holds "&lt;version&gt; &lt;count&gt;" and records how many automatic restarts were tried
        /// for a staged version.
        /// </summary>
        string AutoRestartFile { get { return Path.Combine(_svc.Paths.UpdateDir, "auto-restart.txt"); } }

        /// <summary>
        /// Allows a restart unless the file names this version with a count of 2 or more. "1.5.0 1"
        /// allows one more try, "1.5.0 2" stops it, and another version or unreadable content
        /// allows it.
        /// </summary>
        bool AutoRestartAllowed(string version)
        {
            try
            {
                if (!File.Exists(AutoRestartFile)) return true;
                var parts = File.ReadAllText(AutoRestartFile).Trim().Split(' ');
                int count;
                // Any other shape of the file, or a number that does not parse, counts as allowed.
                return parts.Length != 2 || parts[0] != version || !int.TryParse(parts[1], out count) || count < 2;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Raises the count for this version by one, starting from 0 when the file is missing or
        /// names another version; "1.5.0 1" becomes "1.5.0 2".
        /// </summary>
        void CountAutoRestart(string version)
        {
            try
            {
                int count = 0;
                if (File.Exists(AutoRestartFile))
                {
                    var parts = File.ReadAllText(AutoRestartFile).Trim().Split(' ');
                    // When the number does not parse TryParse leaves count at 0, so the file
                    // restarts at 1.
                    if (parts.Length == 2 && parts[0] == version) int.TryParse(parts[1], out count);
                }
                Directory.CreateDirectory(_svc.Paths.UpdateDir);
                // Errors while counting are ignored, so the restart itself still goes ahead.
                File.WriteAllText(AutoRestartFile, version + " " + (count + 1));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts the installed executable with restart arguments, then raises RestartRequested so
        /// the window can close this instance.
        /// </summary>
        void RestartToUpdate(bool automatic)
        {
            var exe = _svc.Paths.InstalledExe;
            // Nothing happens without a staged update or when the installed executable is missing.
            if (!CanRestartToUpdate || !File.Exists(exe)) return;
            try
            {
                // Only automatic restarts are counted; a click by the player never uses up the
                // automatic tries.
                if (automatic) CountAutoRestart(_stagedUpdaterVersion);
                // The working directory is set to the executable's folder.
                var psi = new ProcessStartInfo(exe, Program.RestartArguments(InTray))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                // Only the returned Process handle is disposed; the started process keeps running.
                Process.Start(psi)?.Dispose();
                _svc.Log.Info("Restarting to install updater " + _stagedUpdaterVersion + (automatic ? " (automatic, the app was idle)." : "."));
                RestartRequested?.Invoke();
            }
            catch (Exception e)
            {
                _svc.Log.Error("Could not restart: " + e.Message);
                // After a failed start the restart path is switched off and the update waits for
                // the next app start.
                CanRestartToUpdate = false;
                _autoRestartAtUtc = null;
                UpdaterUpdateText = "A new version of this updater (" + _stagedUpdaterVersion + ") is ready. It is used the next time the app starts.";
            }
        }

        /// <summary>
        /// Null unless this is the installed copy; RollbackUpdaterCommand is enabled only when this
        /// is non-null.
        /// </summary>
        public string PreviousUpdaterVersion
        {
            get { return SelfInstall.IsRunningInstalledCopy(_svc.Paths) ? SelfUpdateSwap.PreviousVersion(_svc.Paths) : null; }
        }

        /// <summary>
        /// Asks first, then starts the installed executable with the rollback argument in front of
        /// the restart arguments, and raises RestartRequested.
        /// </summary>
        void RollbackUpdater()
        {
            if (MessageBox.Show("Go back to the previous version of this updater (" + PreviousUpdaterVersion + ")?\n\nThe current version will not be offered again; a later one will.",
                    "LotR MP Event updater", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // Restart arguments are built with the tray flag set to false, so the rolled-back
                // updater starts as a visible window.
                var psi = new ProcessStartInfo(_svc.Paths.InstalledExe, "--rollback-updater " + Program.RestartArguments(false)) { UseShellExecute = false };
                Process.Start(psi)?.Dispose();
                RestartRequested?.Invoke();
            }
            catch (Exception e) { _svc.Log.Error("Could not roll back the updater: " + e.Message); }
        }

        // ---------------- Notice ----------------

        private ServerNotice _notice;

        /// <summary>
        /// The link label and the link command depend on the notice, so both are refreshed with it.
        /// </summary>
        public ServerNotice Notice { get { return _notice; } private set { if (Set(ref _notice, value)) { Raise("NoticeLinkText"); CommandRequery(); } } }
        /// <summary>
        /// Null when the notice has no install link; links whose text begins with the one drive
        /// prefix tested here get their own label.
        /// </summary>
        public string NoticeLinkText
        {
            get
            {
                return Notice?.InstallUrl == null ? null
                    : Notice.InstallUrl.StartsWith("https://drive.google.com/", StringComparison.OrdinalIgnoreCase) ? "Get the mod from Google Drive" : "Get the mod";
            }
        }
        RelayCommand _openNoticeLinkCmd;
        /// <summary>
        /// Created on first use and kept; enabled only while a notice with an install link is
        /// shown.
        /// </summary>
        public RelayCommand OpenNoticeLinkCommand => _openNoticeLinkCmd ?? (_openNoticeLinkCmd = new RelayCommand(OpenNoticeLink, () => Notice?.InstallUrl != null));

        /// <summary>
        /// Turns a server notice into a "paused" status; the end-time text, when there is one, goes
        /// under the message after a blank line.
        /// </summary>
        void ApplyNotice(ServerNotice n)
        {
            Notice = n;
            StatusErrorDetail = null;
            StatusTitle = n.Title;
            StatusDetail = n.UntilText() != null ? n.Message + "\n\n" + n.UntilText() : n.Message;
            StatusKind = "paused";
        }

        /// <summary>
        /// Opens the notice link only when ServerNotice.SafeLink, given the configured base
        /// address, returns a link; a null result does nothing.
        /// </summary>
        void OpenNoticeLink()
        {
            var link = ServerNotice.SafeLink(Notice?.InstallUrl, _svc.Config.BaseUrl);
            if (link == null) return;
            try
            {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) { _svc.Log.Warn(e.Message); }
        }

        /// <summary>
        /// Sets status, notes and signature text from a check result. A rollback offer, then an
        /// error, each end the method early and leave the installed list as it was.
        /// </summary>
        void ApplyCheck(CheckResult r)
        {
            // A fresh result always clears a shown notice; CheckAsync sets it again when the
            // server has one.
            Notice = null;
            LastCheck = "Last check " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            RollbackOffered = r.RollbackOffered;
            StatusErrorDetail = null;
            // A rollback offer is shown as an error until the player accepts it, so nothing older
            // is planned by itself.
            if (r.RollbackOffered)
            {
                StatusKind = "error";
                StatusTitle = "The server offers an older release";
                StatusDetail = r.Error;
                return;
            }
            if (r.Error != null)
            {
                StatusKind = "error";
                StatusTitle = "Could not check for updates";
                StatusDetail = r.Error;
                StatusErrorDetail = r.ErrorDetail;
                return;
            }
            // Notes and signature text change only on a good check, so an error keeps the last
            // good ones.
            SignatureText = r.Signature == null ? null : r.Signature.Message;
            ReleaseNotes = r.Manifest.NotesText("en");
            var plan = r.Plan;
            if (!plan.HasChanges)
            {
                StatusKind = "ok";
                StatusTitle = "Ready for battle";
                StatusDetail = "Your mod files match the current release (" + ReleaseLabel(r.Manifest) + ").";
            }
            else
            {
                // "missing" only when every module in the plan goes into a new folder, that is
                // nothing is installed yet.
                var newInstall = plan.Modules.All(m => m.IsNewFolder);
                StatusKind = newInstall ? "missing" : "update";
                StatusTitle = newInstall ? "The mod is not installed yet" : "An update is available";
                // Counts every file action of every module; with 12 actions, 30 MB to fetch and no
                // blocker the detail reads "<release> — 12 files to change, 30 MB to download."
                // (size text as Units.Bytes formats it).
                var moves = plan.Modules.Sum(m => m.Actions.Count);
                StatusDetail = ReleaseLabel(r.Manifest) + " — " + moves + " file" + (moves == 1 ? "" : "s") + " to change, "
                    + (plan.DownloadBytes > 0 ? Units.Bytes(plan.DownloadBytes) + " to download." : "already downloaded.")
                    + (plan.IsBlocked ? " Something needs your attention first: open the plan." : "");
            }
            ShowInstalled();
            CommandRequery();
        }

        /// <summary>
        /// Downloads an update ahead of time when the player enabled pre-download and the due time
        /// has come; called only from automatic checks.
        /// </summary>
        private async Task PreDownloadAsync()
        {
            if (!_svc.State.PreDownload) return;
            // A due time in the future postpones the download until a later automatic check; null
            // or a past time lets it run now.
            var due = PreDownloadPolicy.DueUtc(_svc.State);
            if (due != null && due.Value > DateTime.UtcNow)
            {
                _svc.Log.Detail("Background pre-download planned at " + due.Value.ToLocalTime().ToString("ddd HH:mm", CultureInfo.InvariantCulture) + " (random delay to spread the load).");
                return;
            }
            Busy = true;
            // Sets _cts so the Cancel command can stop the background download.
            _cts = new CancellationTokenSource();
            var prog = new Progress<EngineProgress>(e => BusyText = "Pre-downloading in the background… " + (e.Total > 0 ? (e.Fraction * 100).ToString("0") + " %" : ""));
            try
            {
                // The service decides again whether to download and returns true only when it did.
                var did = await Task.Run(delegate { return _svc.PreDownloadIfDueAsync(_latest, prog, _cts.Token); });
                if (did)
                {
                    // Appended to the detail written by ApplyCheck, so the Home text says
                    // installing will be quick.
                    StatusDetail += " Already downloaded in the background: installing takes seconds.";
                    _notifiedRelease = _latest.Manifest.ReleaseId;
                    TrayNotification?.Invoke("LotR MP Event: update ready", ReleaseLabel(_latest.Manifest) + " is downloaded. Click to review and install it (takes seconds).");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _svc.Log.Warn("Pre-download paused: " + ex.Message); }
            finally { Busy = false; BusyText = null; _cts = null; }
        }

        // ---------------- Plan ----------------

        public string PlanTitle { get { return _planTitle; } set { Set(ref _planTitle, value); } } string _planTitle;
        public bool HasPlan { get { return _hasPlan; } set { Set(ref _hasPlan, value); } } bool _hasPlan;
        public string PlanNote { get { return _planNote; } set { Set(ref _planNote, value); } } string _planNote;
        public ObservableCollection<PlanModuleRow> PlanModules { get; } = new ObservableCollection<PlanModuleRow>();
        public ObservableCollection<Fact> PlanFacts { get; } = new ObservableCollection<Fact>();
        public ObservableCollection<IssueRow> PlanIssues { get; } = new ObservableCollection<IssueRow>();

        /// <summary>
        /// Fills the Plan page from any plan, an update or a repair one, and remembers it as the
        /// plan InstallCommand installs.
        /// </summary>
        public void ShowPlan(InstallPlan p, string title)
        {
            _shownPlan = p;
            HasPlan = true;
            PlanTitle = title;
            PlanModules.Clear();
            foreach (var mp in p.Modules)
            {
                // Files are listed by action kind, then by path ignoring case; the size column
                // also says where local bytes come from.
                var files = mp.Actions.OrderBy(a => a.Kind).ThenBy(a => a.RelPath, StringComparer.OrdinalIgnoreCase)
                    .Select(a => new FileRow
                    {
                        Kind = a.Kind == FileActionKind.Add ? "add" : a.Kind == FileActionKind.Replace ? "replace" : "remove",
                        Path = a.RelPath,
                        Size = a.Kind == FileActionKind.Remove ? Units.Bytes(a.OldSize)
                            : a.Source == LotR.Releases.Install.FileAction.CopyLocal ? Units.Bytes(a.Size) + (a.FromWorkshop ? " · copied from your Steam Workshop copy" : " · copied from your PC")
                            : a.Source == LotR.Releases.Install.FileAction.Rebuild ? Units.Bytes(a.Size) + string.Format(" · {0}/{1} parts reused", a.Chunks.Count(c => c.Item2 != null), a.Chunks.Count) + (a.FromWorkshop ? " (Steam Workshop copy)" : "")
                            : Units.Bytes(a.Size),
                    }).ToList();
                // A module opens expanded only when it has changes and at most 40 file rows, so
                // long lists start folded.
                PlanModules.Add(new PlanModuleRow
                {
                    Title = mp.Module.DisplayName() + " " + mp.Module.Version + (mp.IsNewFolder ? " (new)" : ""),
                    Folder = mp.TargetFolder,
                    Summary = mp.HasChanges
                        ? string.Format("{0} to add · {1} to replace · {2} to remove · {3} unchanged", mp.Count(FileActionKind.Add), mp.Count(FileActionKind.Replace), mp.Count(FileActionKind.Remove), mp.UnchangedFiles)
                        : string.Format("Nothing to do · {0} files already correct", mp.UnchangedFiles),
                    Expanded = mp.HasChanges && files.Count <= 40,
                    Files = files,
                });
            }

            // Download facts: with nothing to fetch the text says everything is already on this
            // PC; reused local bytes are mentioned only when any chunk is reused.
            PlanFacts.Clear();
            PlanFacts.Add(new Fact("Download", p.DownloadBytes > 0
                ? Units.Bytes(p.DownloadBytes) + " in " + Plural(p.Downloads.Count, "piece")
                  + (p.ReusedLocalChunks > 0 ? " (" + Units.Bytes(p.ReusedLocalBytes) + " reused from your current files)" : "")
                : "Nothing — already on this PC"));
            // The Workshop line is added only when bytes are taken from a Workshop copy.
            if (p.WorkshopReusedBytes > 0)
                PlanFacts.Add(new Fact("Steam Workshop", Units.Bytes(p.WorkshopReusedBytes) + " copied from your Steam Workshop copy instead of downloaded (the Workshop folder is only read, never changed)"));
            PlanFacts.Add(new Fact("Temporary space", Units.Bytes(p.StagingBytes) + " inside each module folder (.lotr-staging), removed at the end"));
            PlanFacts.Add(new Fact("Backup of replaced files", p.BackupBytes > 0 ? Units.Bytes(p.BackupBytes) + " → " + p.BackupPath : "None needed (nothing is replaced)"));
            PlanFacts.Add(new Fact("Game folder", p.Game.ModulesPath));
            PlanFacts.Add(new Fact("Release", p.Manifest.ReleaseId + " · " + p.SignatureStatus));

            PlanIssues.Clear();
            // Issues are listed by severity, highest first, and the severity name is lower-cased
            // for the view.
            foreach (var i in p.Issues.OrderByDescending(x => x.Severity))
                PlanIssues.Add(new IssueRow { Text = i.Text, Severity = i.Severity.ToString().ToLowerInvariant(), LinkUrl = i.LinkUrl, LinkText = i.LinkText });

            PlanNote = p.HasChanges
                ? "Nothing has been changed yet. Files are downloaded and checked first; your game folder is only touched at the very end, in a few seconds, and everything is put back if anything goes wrong."
                : "Everything already matches. Nothing to do.";
            // Changing the page here also triggers the page setter; the plan is fully built before
            // the page is shown.
            Page = Page.Plan;
            CommandRequery();
        }

        // ---------------- Progress / install ----------------

        public double ProgressValue { get { return _progress; } set { if (Set(ref _progress, value)) RefreshLook(); } } double _progress;
        public string ProgressTitle { get { return _progressTitle; } set { Set(ref _progressTitle, value); } }
        string _progressTitle = "Nothing running";
        public string ProgressDetail { get { return _progressDetail; } set { Set(ref _progressDetail, value); } } string _progressDetail;
        public string ProgressResult { get { return _progressResult; } set { Set(ref _progressResult, value); } } string _progressResult;
        public string ProgressResultKind { get { return _progressResultKind; } set { Set(ref _progressResultKind, value); } } string _progressResultKind;

        /// <summary>
        /// Holds all flushed log text; FlushLog trims it from the front.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        string _logText = "";
        public string LogText { get { return _logText; } set { Set(ref _logText, value); } }
        /// <summary>
        /// Written from any thread by the log handler and read only by FlushLog on the UI thread.
        /// </summary>
        readonly ConcurrentQueue<LogLine> _pendingLog = new ConcurrentQueue<LogLine>();
        public event Action LogAppended;

        /// <summary>
        /// Moves queued lines into the log text on the UI thread, trims old text and tells the view
        /// to scroll.
        /// </summary>
        void FlushLog()
        {
            // An empty queue leaves LogText alone, so idle timer ticks cause no change
            // notification.
            if (_pendingLog.IsEmpty) return;
            LogLine l;
            while (_pendingLog.TryDequeue(out l)) _log.AppendLine(l.ToString());
            // Past 200,000 characters the oldest text is removed so that 150,000 remain: at
            // 210,000 characters the first 60,000 go.
            if (_log.Length > 200000) _log.Remove(0, _log.Length - 150000);
            LogText = _log.ToString();
            LogAppended?.Invoke();
        }

        /// <summary>
        /// Created in the constructor and started there.
        /// </summary>
        readonly DispatcherTimer _logFlush;

        /// <summary>
        /// Installs the shown plan with progress on Home, then runs a fresh check so status and
        /// plans match the new files.
        /// </summary>
        public async Task InstallAsync()
        {
            // Taken once into a local, so clearing _shownPlan later does not affect the running
            // install.
            var plan = _shownPlan;
            if (plan == null || Busy) return;
            // Stage 0 and _installing must be set before Busy, because the Busy setter repaints
            // Home and reads both.
            _installStage = 0;
            _installing = true;
            Page = Page.Home;
            Busy = true;
            BusyText = "Installing…";
            ProgressResult = null;
            ProgressErrorDetail = null;
            ProgressResultKind = null;
            ProgressValue = 0;
            ProgressTitle = "Starting…";
            // A new token for this install; CancelCommand signals it.
            _cts = new CancellationTokenSource();
            var sw = Stopwatch.StartNew();
            // OnProgress runs on the UI thread because the Progress object is created here.
            var prog = new Progress<EngineProgress>(OnProgress);
            try
            {
                // Returns the backup location, which is named in the result text when files were
                // replaced.
                var backup = await Task.Run(delegate { return _svc.InstallAsync(plan, prog, _cts.Token); });
                ProgressValue = 1;
                ProgressTitle = "Installed";
                ProgressResultKind = "ok";
                ProgressResult = string.Format("Done in {0:0} s. ", sw.Elapsed.TotalSeconds)
                               + (plan.BackupBytes > 0 ? "The replaced files are kept in " + backup + " until the next update." : "")
                               + " " + TickHint + " You can launch the game.";
                // A finished plan is dropped so Install cannot be clicked again for it.
                _shownPlan = null;
                HasPlan = false;
                // Ticking the launcher list runs only after a success, and its note is appended to
                // the result.
                var launcherNote = await AfterInstallLauncherTickAsync();
                if (launcherNote != null) ProgressResult = ProgressResult + " " + launcherNote;
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps the player on the current page with a warning result.
                ProgressTitle = "Cancelled";
                ProgressResultKind = "warn";
                ProgressResult = "Cancelled. Your game folder was not changed. What was already downloaded is kept, so the next try continues where it stopped.";
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Failures are mapped into player text and detail; a rollback that could not
                // finish gets its own title.
                var problem = PlayerErrors.ForInstall(ex);
                ProgressTitle = problem.Kind == ProblemKind.RollbackIncomplete ? "The update stopped" : "The update did not complete";
                ProgressResultKind = "error";
                ProgressResult = problem.Message;
                ProgressErrorDetail = problem.Detail;
                _svc.Log.Error("Install failed: " + problem.Message + " | " + problem.Detail);
                // Failures switch to the Progress page so the error detail is visible.
                Page = Page.Progress;
                // Blocker issues are removed from the plan object that just failed.
                plan.Issues.RemoveAll(i => i.Severity == IssueSeverity.Blocker);
            }
            finally
            {
                // Cleared before Busy so the repaint triggered by Busy no longer shows an install.
                _installing = false;
                Busy = false;
                BusyText = null;
                _cts = null;
            }
            // Runs after success, cancellation and handled failures alike; an exception not caught
            // above skips it.
            await CheckAsync(true);
        }

        /// <summary>
        /// Maps engine phases to Home stations and writes the Progress page title and detail.
        /// </summary>
        void OnProgress(EngineProgress e)
        {
            // Queue and download light station 0, preparing lights 1, done lights 3, and the
            // remaining phases (swapping, finishing) light 2.
            _installStage = e.Phase == EnginePhase.Queue || e.Phase == EnginePhase.Downloading ? 0
                          : e.Phase == EnginePhase.Preparing ? 1
                          : e.Phase == EnginePhase.Done ? 3 : 2;
            ProgressValue = e.Fraction;
            switch (e.Phase)
            {
                case EnginePhase.Queue:
                    ProgressTitle = "Waiting for a download slot";
                    ProgressDetail = e.Message;
                    break;
                case EnginePhase.Downloading:
                    ProgressTitle = "Downloading";
                    // The remaining time is estimated only above 1 byte per second; below that no
                    // estimate is shown.
                    var eta = e.BytesPerSecond > 1 ? TimeSpan.FromSeconds((e.Total - e.Done) / e.BytesPerSecond) : (TimeSpan?)null;
                    // 60 MB left at 2 MB/s gives 30 s and reads "about 30 s left"; 150 s reads
                    // "about 2 min 30 s left", whole minutes plus the seconds part.
                    ProgressDetail = Units.Bytes(e.Done) + " of " + Units.Bytes(e.Total) + (e.BytesPerSecond > 1 ? " · " + Units.Bytes((long)e.BytesPerSecond) + "/s" : "")
                                   + (eta.HasValue && e.Done < e.Total ? string.Format(" · about {0}{1} s left", eta.Value.TotalMinutes >= 1 ? ((int)eta.Value.TotalMinutes) + " min " : "", eta.Value.Seconds) : "");
                    break;
                case EnginePhase.Preparing:
                    ProgressTitle = "Preparing the new files (checked one by one)";
                    ProgressDetail = e.Message;
                    break;
                case EnginePhase.Swapping:
                    ProgressTitle = "Putting the new files in place";
                    ProgressDetail = e.Message;
                    break;
                case EnginePhase.Finishing:
                    ProgressTitle = "Finishing";
                    ProgressDetail = e.Message;
                    break;
                case EnginePhase.Done:
                    ProgressTitle = "Installed";
                    ProgressDetail = null;
                    break;
            }
        }

        // ---------------- Verify / repair ----------------

        string _verifySummary = "Re-reads every mod file, compares it with the release, removes Windows' \"downloaded from the internet\" mark (which can stop the game from loading a mod DLL) and looks for duplicate copies of the mod.";
        string _verifyKind;
        /// <summary>
        /// Plan produced by the last verify, used by the Repair command; it stays until the next
        /// verify.
        /// </summary>
        InstallPlan _repairPlan;
        public ObservableCollection<IssueRow> VerifyRows { get; } = new ObservableCollection<IssueRow>();

        public string VerifySummary { get { return _verifySummary; } set { Set(ref _verifySummary, value); } }
        public string VerifyKind { get { return _verifyKind; } set { Set(ref _verifyKind, value); } }

        /// <summary>
        /// Re-reads the installed files through the service and fills the summary and rows; only
        /// the Repair command changes anything afterwards.
        /// </summary>
        public async Task VerifyAsync()
        {
            if (Busy) return;
            Busy = true;
            BusyText = "Verifying every file…";
            VerifyRows.Clear();
            VerifyErrorDetail = null;
            VerifyKind = "checking";
            VerifySummary = "Checking every file…";
            // Progress messages replace the summary text while the check runs.
            var progress = new Progress<string>(delegate(string s) { VerifySummary = s; });
            try
            {
                var report = await Task.Run(delegate { return _svc.VerifyAsync(progress, CancellationToken.None); });
                _repairPlan = report.RepairPlan;
                // Only "ok" when all files match and every duplicate is a Workshop copy; a
                // non-Workshop duplicate turns the result into "update".
                VerifyKind = report.Healthy && report.Duplicates.All(d => d.IsWorkshop) ? "ok" : "update";
                // A healthy run reports the count and any cleared internet marks; an unhealthy one
                // reports correct, missing and different counts.
                VerifySummary = report.Healthy
                    ? string.Format("All {0} files are correct.", report.Checked) + (report.MarkOfTheWebCleared > 0 ? " Removed the internet mark from " + Plural(report.MarkOfTheWebCleared, "file") + "." : "")
                    : string.Format("{0} of {1} files are correct. {2} missing, {3} different. \"Repair\" shows exactly what it will fix before doing anything.", report.Ok, report.Checked, report.Missing.Count, report.Modified.Count);
                // Each of the missing, different and extra lists adds at most 200 rows.
                foreach (var s in report.Missing.Take(200)) VerifyRows.Add(new IssueRow { Severity = "missing", Text = s });
                foreach (var s in report.Modified.Take(200)) VerifyRows.Add(new IssueRow { Severity = "different", Text = s });
                foreach (var s in report.Extra.Take(200)) VerifyRows.Add(new IssueRow { Severity = "extra", Text = s + "  (not part of the release; the updater leaves it as it is)" });
                // Workshop copies become information rows with a link to their page; other
                // duplicates ask the player to keep one copy ticked.
                foreach (var d in report.Duplicates)
                    VerifyRows.Add(d.IsWorkshop
                        ? new IssueRow { Severity = "info", Text = d.Advice, LinkUrl = d.WorkshopPageUrl, LinkText = d.WorkshopPageUrl != null ? "Open the Workshop page" : null }
                        : new IssueRow { Severity = "duplicate", Text = d.Id + " is also in " + d.Path + " (" + d.Where + "). Tick only one copy in the launcher, or remove the other one." });
                // Cleared marks get their own row as well as the mention in the summary.
                if (report.MarkOfTheWebCleared > 0) VerifyRows.Add(new IssueRow { Severity = "fixed", Text = "Removed the \"downloaded from the internet\" mark from " + Plural(report.MarkOfTheWebCleared, "file") + " (Windows can refuse to load a mod DLL that carries it)." });
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                var problem = PlayerErrors.ForVerify(ex);
                VerifyKind = "error";
                VerifySummary = problem.Message;
                VerifyErrorDetail = problem.Detail;
                _svc.Log.Error("Verify failed: " + problem.Detail);
            }
            finally
            {
                Busy = false;
                BusyText = null;
            }
        }

        // ---------------- Support ----------------

        public string SupportLog { get { return _supportLog; } set { Set(ref _supportLog, value); } } string _supportLog;
        public string SupportCode { get { return _supportCode; } set { Set(ref _supportCode, value); } } string _supportCode;
        public string SupportStatus { get { return _supportStatus; } set { Set(ref _supportStatus, value); } } string _supportStatus;

        /// <summary>
        /// Builds the support text through the service; a failure is shown inside the log box
        /// instead of throwing.
        /// </summary>
        private void RefreshSupportLog()
        {
            try { SupportLog = _svc.BuildSupportLog(); }
            catch (Exception e) { SupportLog = "(could not build the log: " + PlayerErrors.Technical(e) + ")"; }
        }

        public string SupportContext { get { return _supportContext; } set { Set(ref _supportContext, value); } } string _supportContext;

        public string ProgressErrorDetail { get { return _progressErrorDetail; } set { Set(ref _progressErrorDetail, value); } } string _progressErrorDetail;
        public string StatusErrorDetail { get { return _statusErrorDetail; } set { Set(ref _statusErrorDetail, value); } } string _statusErrorDetail;
        public string VerifyErrorDetail { get { return _verifyErrorDetail; } set { Set(ref _verifyErrorDetail, value); } } string _verifyErrorDetail;

        /// <summary>
        /// Takes the matching problem text as context for the Support page and clears any earlier
        /// code and status.
        /// </summary>
        private void OpenReport(string what)
        {
            // "install" takes the install result, "verify" the verify summary, anything else the
            // Home status detail.
            var problem = what == "install" ? ProgressResult : what == "verify" ? VerifySummary : StatusDetail;
            SupportContext = string.IsNullOrEmpty(problem) ? null : "About this problem: " + problem;
            SupportCode = null;
            SupportStatus = null;
            _svc.Log.Info("The player opened a report about: " + (problem ?? what));
            Page = Page.Support;
        }

        /// <summary>
        /// Uploads the support log and shows the returned one-time code and its expiry.
        /// </summary>
        public async Task SendSupportAsync()
        {
            Busy = true;
            SupportStatus = "Sending the log above (and nothing else)…";
            try
            {
                // The log is rebuilt right before sending, and that same text is what gets
                // uploaded.
                RefreshSupportLog();
                var text = SupportLog;
                var code = await Task.Run(delegate { return _svc.SendSupportAsync(text, CancellationToken.None); });
                SupportCode = code.Code;
                // The expiry is read as a round-trip date and shown in local time; when it does
                // not parse the expiry part is left out.
                SupportStatus = "Valid for one use"
                              + (DateTime.TryParse(code.ExpiresAt, null, DateTimeStyles.RoundtripKind, out var exp)
                                    ? ", until " + exp.ToLocalTime().ToString("ddd d MMM HH:mm", CultureInfo.GetCultureInfo("en-GB")) : "")
                              + ".";
                _svc.Log.Info("Support log sent, code " + code.Code);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                _svc.Log.Warn("Support upload failed: " + PlayerErrors.Technical(e));
                SupportStatus = PlayerErrors.ForSupport(e).Message;
            }
            finally { Busy = false; }
        }

        // ---------------- Settings ----------------

        public string GamePathSetting { get { return _gamePathSetting; } set { Set(ref _gamePathSetting, value); } } string _gamePathSetting;
        public string SettingsMessage { get { return _settingsMessage; } set { Set(ref _settingsMessage, value); } } string _settingsMessage;

        /// <summary>
        /// Radio-button pair: setting false does nothing, setting true changes the channel; any
        /// channel other than "beta" counts as stable.
        /// </summary>
        public bool IsStable { get { return _svc.State.Channel != "beta"; } set { if (value) SetChannel("stable"); } }
        public bool IsBeta { get { return _svc.State.Channel == "beta"; } set { if (value) SetChannel("beta"); } }

        /// <summary>
        /// Switching channel drops the pending release id, saves the state and runs a fresh user
        /// check against the new channel.
        /// </summary>
        void SetChannel(string c)
        {
            if (_svc.State.Channel == c) return;
            _svc.State.Channel = c;
            _svc.State.PendingReleaseId = null;
            _svc.SaveState();
            _svc.Log.Info("Channel changed to " + c);
            Raise("IsStable"); Raise("IsBeta");
            // The check is not awaited, and it is skipped while another operation is busy.
            CheckAsync(true);
        }

        /// <summary>
        /// Saved at once; the next automatic check reads it in PreDownloadAsync.
        /// </summary>
        public bool PreDownload
        {
            get { return _svc.State.PreDownload; }
            set
            {
                if (_svc.State.PreDownload == value) return;
                _svc.State.PreDownload = value;
                _svc.SaveState();
                _svc.Log.Info("Background pre-download " + (value ? "on" : "off"));
                Raise("PreDownload");
            }
        }

        /// <summary>
        /// Reading falls back to false when the shortcut cannot be inspected.
        /// </summary>
        public bool StartWithWindows
        {
            get { try { return _startup.IsEnabled; } catch (Exception) { return false; } }
            set
            {
                try
                {
                    if (value) _startup.Enable(); else _startup.Disable();
                    _svc.Log.Info((value ? "Start with Windows on: " : "Start with Windows off: removed ") + _startup.ShortcutPath);
                    SettingsMessage = value ? "Added " + _startup.ShortcutPath : "Removed the Startup shortcut.";
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
                {
                    SettingsMessage = "Could not change the Startup shortcut: " + e.Message;
                }
                // Raised even after a failure, so a bound checkbox re-reads the real state.
                Raise("StartWithWindows");
            }
        }
        public string StartupShortcutPath { get { return _startup.ShortcutPath; } }

        /// <summary>
        /// Lets the player pick the game folder with a folder dialog and re-checks when the service
        /// accepts it.
        /// </summary>
        void BrowseGame()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Choose the Bannerlord folder (the one that contains 'bin' and 'Modules')";
                dlg.ShowNewFolderButton = false;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // The service validates the folder; the first match is reported, or the search
                // message when nothing was found.
                var g = _svc.ChooseGame(dlg.SelectedPath);
                SettingsMessage = g.Found.Count > 0 ? "Using " + g.Found[0].Root : g.Message;
                // The check is not awaited, so the dialog returns straight away.
                if (g.Found.Count > 0) { RefreshGame(); CheckAsync(true); }
            }
        }

        public ObservableCollection<string> Endpoints { get; } = new ObservableCollection<string>();
        public ObservableCollection<Fact> Folders { get; } = new ObservableCollection<Fact>();
        public ObservableCollection<string> Fingerprints { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Fills the About lists once: service endpoints, the places the app writes to and the
        /// trusted key fingerprints.
        /// </summary>
        void FillAbout()
        {
            foreach (var e in _svc.Endpoints.Describe()) Endpoints.Add(e);
            Folders.Add(new Fact("Mod files", "<game>\\Modules\\<module folder> only — for example LotRMPEvent and LotRMPCore"));
            Folders.Add(new Fact("Its own data", _svc.Paths.Home + "  (app, download cache, logs, settings, one backup)"));
            Folders.Add(new Fact("Registry", "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LotRMPUpdater  (only the \"Installed apps\" entry)"));
            Folders.Add(new Fact("Start menu", "one shortcut: LotR MP Event updater"));
            Folders.Add(new Fact("Startup (optional)", "only if you tick \"Start with Windows\" in Settings: one shortcut " + _startup.ShortcutPath + " (no registry Run key, no scheduled task, no service)"));
            Folders.Add(new Fact("Launcher mod list (optional)", "only when you press \"Tick them in the launcher for me\" on Play or in Settings, or tick \"Tick the mods automatically after each update\" in Settings: " + (LauncherFilePath ?? "Documents\\Mount and Blade II Bannerlord\\Configs\\LauncherData.xml") + ". Only the Multiplayer list changes (our modules ticked, in the right order); a dated copy of the previous file is kept next to it, and Undo puts it back."));
            // With no trusted fingerprint a notice line is added first, and the list below it
            // stays empty.
            if (_svc.Verifier.TrustedFingerprints.Count == 0)
                Fingerprints.Add("No release key embedded yet (placeholder): every release will be refused.");
            foreach (var f in _svc.Verifier.TrustedFingerprints) Fingerprints.Add(f);
        }
        public string FontLicences
        {
            get
            {
                try
                {
                    // Reads the embedded licence text; a missing resource or read error gives the
                    // short fallback line.
                    using (var s = typeof(MainViewModel).Assembly.GetManifestResourceStream("licences.OFL.txt"))
                    using (var r = new StreamReader(s)) return r.ReadToEnd();
                }
                catch (Exception) { return "SIL Open Font License 1.1 (text missing from this build)."; }
            }
        }

        // ---------------- Scans ----------------

        public ObservableCollection<IssueRow> Scans { get; } = new ObservableCollection<IssueRow>();
        /// <summary>
        /// Loads the security scan entries for the latest checked release, or the installed one
        /// when no check has a manifest.
        /// </summary>
        public async Task LoadScansAsync()
        {
            var v = _latest?.Manifest?.ReleaseId ?? _svc.State.InstalledReleaseId;
            if (v == null) return;
            var list = await _svc.FetchSecurityAsync(v, CancellationToken.None);
            Scans.Clear();
            // Each entry becomes one row: verdict, then scan time and link when present, joined by
            // " · ".
            foreach (var s in list) Scans.Add(new IssueRow { Severity = s.Kind, Text = s.Verdict + (s.ScannedAt != null ? " · " + s.ScannedAt : "") + (s.Url != null ? " · " + s.Url : "") });
        }

        // ---------------- Play ----------------

        void Launch()
        {
            // Describes the launch target first, so dev mode can say what it would have opened.
            var g = _svc.Game;
            var desc = GameLauncher.Describe(g);
            // With an update pending the player must confirm; answering No stops the launch.
            if (_latest?.Plan != null && _latest.Plan.HasChanges
                && MessageBox.Show("An update of the mod is available and not installed yet. You may not be able to join the event server with the old version.\n\nLaunch anyway?",
                    "LotR MP Event", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Dev mode shows the target instead of starting it, because the game is a fake folder.
            if (IsDev)
            {
                _svc.Log.Info("DEV MODE: would open " + desc + " (not launched: fake game).");
                MessageBox.Show("Dev mode: the real launcher is not opened.\nWould open: " + desc, "LotR MP Event", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                GameLauncher.Launch(g);
                _svc.Log.Info("Opened the official launcher: " + desc);
            }
            catch (Exception e)
            {
                _svc.Log.Error("Could not open the launcher: " + e.Message);
                MessageBox.Show("Could not open the launcher (" + e.Message + "). Start Bannerlord from your store as usual.", "LotR MP Event", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void OpenWorkshopPage(string url)
        {
            if (url == null || !url.StartsWith("steam://url/CommunityFilePage/", StringComparison.Ordinal)) return;
            var id = url.Substring("steam://url/CommunityFilePage/".Length);
            // The id must be non-empty and digits only; only then is the link rebuilt and started.
            if (id.Length == 0 || !id.All(char.IsDigit)) return;
            try
            {
                Process.Start(new ProcessStartInfo("steam://url/CommunityFilePage/" + id) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception)
            {
                // If the scheme cannot be opened, the same id is opened as the community web page;
                // a second failure is only logged.
                try { Process.Start(new ProcessStartInfo("https://steamcommunity.com/sharedfiles/filedetails/?id=" + id) { UseShellExecute = true })?.Dispose(); }
                catch (Exception e) { _svc.Log.Warn(e.Message); }
            }
        }

        /// <summary>
        /// Opens a folder in Explorer, creating it first so the command works before anything has
        /// been written there.
        /// </summary>
        void OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) { _svc.Log.Warn(e.Message); }
        }

        // ---------------- Banner + device look ----------------

        public string BannerHeader { get { return _bannerHeader; } set { Set(ref _bannerHeader, value); } } string _bannerHeader;
        public string HomeEyebrow { get { return _homeEyebrow; } set { Set(ref _homeEyebrow, value); } } string _homeEyebrow;
        public string HomeTitle { get { return _homeTitle; } set { Set(ref _homeTitle, value); } } string _homeTitle;
        public string HomeLede { get { return _homeLede; } set { Set(ref _homeLede, value); } } string _homeLede;

        /// <summary>
        /// "wait" is the starting seal kind; SealCommand does nothing for it.
        /// </summary>
        public string SealKind { get { return _sealKind; } set { Set(ref _sealKind, value); } } string _sealKind = "wait";
        public string SealTitle { get { return _sealTitle; } set { Set(ref _sealTitle, value); } } string _sealTitle = "···";
        public string SealSub { get { return _sealSub; } set { Set(ref _sealSub, value); } } string _sealSub;
        public string SealCaption { get { return _sealCaption; } set { Set(ref _sealCaption, value); } } string _sealCaption;
        public bool ShowDetailsLink { get { return _showDetailsLink; } set { Set(ref _showDetailsLink, value); } } bool _showDetailsLink;
        public bool InstallingNow { get { return _installingNow; } set { Set(ref _installingNow, value); } } bool _installingNow;
        public bool WaitingLine { get { return _waitingLine; } set { Set(ref _waitingLine, value); } } bool _waitingLine;
        public bool CanCheckAgain { get { return _canCheckAgain; } set { Set(ref _canCheckAgain, value); } } bool _canCheckAgain;
        public bool OfferTick { get { return _offerTick; } set { Set(ref _offerTick, value); } } bool _offerTick;
        /// <summary>
        /// True only between the start and the end of InstallAsync; RefreshLook uses it to show the
        /// install layout.
        /// </summary>
        bool _installing;
        /// <summary>
        /// Station index lit during an install, 0 to 3, set by OnProgress.
        /// </summary>
        int _installStage;

        public ObservableCollection<BannerModuleRow> BannerModules { get; } = new ObservableCollection<BannerModuleRow>();
        /// <summary>
        /// The four Home stations, always four in this order; RefreshLook indexes them 0 to 3.
        /// </summary>
        public ObservableCollection<StationRow> Stations { get; } = new ObservableCollection<StationRow>
        {
            new StationRow { Label = "DOWNLOAD", ShowRight = true },
            new StationRow { Label = "VERIFY", ShowLeft = true, ShowRight = true },
            new StationRow { Label = "INSTALL", ShowLeft = true, ShowRight = true },
            new StationRow { Label = "READY", ShowLeft = true },
        };

        RelayCommand _sealCmd, _updateNowCmd, _detailsCmd;
        /// <summary>
        /// The big Home button forwards to Update, Play or Locate depending on SealKind and mirrors
        /// that command's enabled state.
        /// </summary>
        public RelayCommand SealCommand
        {
            get
            {
                return _sealCmd ?? (_sealCmd = new RelayCommand(delegate ()
                {
                    // Any other seal kind, such as "wait", makes a click do nothing and the button
                    // disabled.
                    if (SealKind == "update") UpdateNowCommand.Execute(null);
                    else if (SealKind == "play") LaunchCommand.Execute(null);
                    else if (SealKind == "locate") BrowseGameCommand.Execute(null);
                }, delegate ()
                { return SealKind == "update" ? UpdateNowCommand.CanExecute(null) : SealKind == "play" ? LaunchCommand.CanExecute(null) : SealKind == "locate" && BrowseGameCommand.CanExecute(null); }));
            }
        }
        /// <summary>
        /// One-click update: shows the plan and installs straight away when nothing needs
        /// attention.
        /// </summary>
        public RelayCommand UpdateNowCommand
        {
            get
            {
                return _updateNowCmd ?? (_updateNowCmd = new RelayCommand(delegate ()
                {
                    var plan = _latest?.Plan;
                    // Nothing happens without a plan that has changes.
                    if (plan == null || !plan.HasChanges) return;
                    ShowPlan(plan, "Update to " + ReleaseLabel(_latest.Manifest));
                    // Any blocker or any issue above plain message severity stops after showing
                    // the plan, so the player reads it before installing.
                    if (plan.IsBlocked || plan.Issues.Any(i => i.Severity != IssueSeverity.Message)) return;
                    InstallAsync();
                }, delegate () { return !Busy && _latest?.Plan != null && _latest.Plan.HasChanges; }));
            }
        }
        /// <summary>
        /// During an install, or when no update is waiting, this shows the Progress page; otherwise
        /// it opens the update plan.
        /// </summary>
        public RelayCommand DetailsCommand
        {
            get
            {
                return _detailsCmd ?? (_detailsCmd = new RelayCommand(delegate ()
                {
                    if (_installing || _latest?.Plan == null || !_latest.Plan.HasChanges) { Page = Page.Progress; return; }
                    ShowPlan(_latest.Plan, "Update to " + ReleaseLabel(_latest.Manifest));
                }, delegate () { return _installing || !Busy; }));
            }
        }

        /// <summary>The device on Home is painted from the same progress and state the panels use. Runs on the UI thread.</summary>
        private void RefreshLook()
        {
            // Property setters can call this while the service is still unassigned; it returns
            // then.
            if (_svc == null) return;
            // Calls from other threads are posted to the UI thread, since the collections and
            // properties here are bound to the view.
            if (!_ui.CheckAccess()) { _ui.BeginInvoke((Action)RefreshLook); return; }
            var mine = _svc.InstalledManifest;
            // A failed check gives no release, so Home falls back to the installed manifest.
            var release = _latest != null && _latest.Error == null ? _latest.Manifest : null;
            var plan = release != null ? _latest.Plan : null;
            var head = release ?? mine;
            var anyChanges = plan != null && plan.HasChanges;
            // Progress as a whole percent: 0.456 becomes 46.
            var pct = (int)Math.Round(ProgressValue * 100);

            InstallingNow = _installing;
            // The waiting line shows for any busy work except an install.
            WaitingLine = Busy && !_installing;

            // Same filter as the tick hint, but core modules are listed last here.
            var mods = head == null ? new List<ManifestModule>()
                : head.Modules.Where(x => !string.Equals(x.Role, "admin-client", StringComparison.Ordinal))
                      .OrderBy(x => x.IsCore() ? 1 : 0).ToList();
            BannerModules.Clear();
            foreach (var m in mods)
            {
                var mp = plan == null ? null : plan.Modules.FirstOrDefault(x => string.Equals(x.Module.Id, m.Id, StringComparison.OrdinalIgnoreCase));
                var was = mine == null ? null : mine.Modules.FirstOrDefault(x => string.Equals(x.Id, m.Id, StringComparison.OrdinalIgnoreCase))?.Version;
                var row = new BannerModuleRow { Name = m.DisplayName(), Version = Ver(m.Version) };
                // While checking, or with no good release, every module gets the waiting pill.
                if (release == null || StatusKind == "checking")
                {
                    row.Pill = StatusKind == "checking" ? "CHECKING" : null;
                    row.PillKind = "wait";
                }
                else if (mp != null && mp.HasChanges)
                {
                    // An updated module shows old and new version, for example "1.2 → 1.3" after
                    // Ver removes a leading v.
                    if (was != null && was != m.Version) row.Version = Ver(was) + " → " + Ver(m.Version);
                    // During an install the pill shows the overall percentage instead of INSTALL
                    // or UPDATE.
                    row.Pill = _installing ? pct + " %" : (mp.IsNewFolder ? "INSTALL" : "UPDATE");
                    row.PillKind = "up";
                }
                else
                {
                    row.Pill = "UP TO DATE";
                    row.PillKind = "ok";
                }
                BannerModules.Add(row);
            }
            // With no manifest at all, the two module names listed here are shown as not
            // installed.
            if (mods.Count == 0)
                foreach (var fallback in new[] { "LotRMPEvent", "LotRMPCore" })
                    BannerModules.Add(new BannerModuleRow { Name = fallback, Version = "not installed", Pill = StatusKind == "checking" ? "CHECKING" : null, PillKind = "wait" });
            // Two modules read "2 MODULES · BOTH REQUIRED", one "1 MODULE", and any other count "N
            // MODULES · ALL REQUIRED".
            BannerHeader = BannerModules.Count == 2 ? "2 MODULES · BOTH REQUIRED"
                         : BannerModules.Count == 1 ? "1 MODULE" : BannerModules.Count + " MODULES · ALL REQUIRED";

            // The module with the role "event" gives the headline version; without one the first
            // listed module is used.
            var main = (head == null ? null : head.Modules.FirstOrDefault(x => string.Equals(x.Role, "event", StringComparison.Ordinal))) ?? mods.FirstOrDefault();
            var pendingMoves = plan != null ? plan.Modules.Sum(m => m.Actions.Count) : 0;

            // Station lit (-1 none) and the line under each one.
            int lit;
            // One note per station, shown under it.
            var sub = new[] { "", "", "", "" };
            ShowDetailsLink = false;
            SealCaption = null;

            // Install layout: stations before the current stage read "done" and the current one
            // shows the percentage.
            if (_installing)
            {
                lit = _installStage;
                // At stage 2, stations 0 and 1 read "done" and station 2 shows for example "46 %".
                for (int s = 0; s < lit; s++) sub[s] = "done";
                // The last station shows no percentage.
                sub[lit] = lit < 3 ? pct + " %" : "";
                HomeEyebrow = "UPDATING";
                // The title follows the lit station; stage 0 tells waiting for a slot apart from
                // downloading by the progress title.
                HomeTitle = lit == 1 ? "Verifying files" : lit == 0 ? (ProgressTitle == "Waiting for a download slot" ? "Waiting for a download slot" : "Downloading") : "Installing";
                HomeLede = "Please keep this window open. Your game folder is only changed at the very end.";
                SealKind = "wait";
                SealTitle = pct + " %";
                SealSub = "please wait";
                ShowDetailsLink = true;
            }
            else if (anyChanges && StatusKind != "checking")
            {
                // Pending update layout: the first station is active and the notes tell the size,
                // file count and the short swap.
                lit = 0;
                var newInstall = StatusKind == "missing";
                var verb = newInstall ? "Install" : "Update";
                // With nothing to fetch the first note says the data is already here.
                sub[0] = plan.DownloadBytes > 0 ? Units.Bytes(plan.DownloadBytes) : "already here";
                sub[1] = Plural(pendingMoves, "file");
                sub[2] = "a few seconds";
                HomeEyebrow = newInstall ? "NOT INSTALLED YET" : "UPDATE AVAILABLE";
                HomeTitle = newInstall ? "Install LOTR Event" : "Version " + Ver(main?.Version);
                // The last sentence promises no change until the click only when the plan is
                // unblocked and has no issue above message severity, the same test
                // UpdateNowCommand uses.
                HomeLede = Plural(pendingMoves, "file") + (newInstall ? " to install, " : " changed, ")
                         + (plan.DownloadBytes > 0 ? Units.Bytes(plan.DownloadBytes) + " to download. " : "already downloaded. ")
                         + (!plan.IsBlocked && !plan.Issues.Any(i => i.Severity != IssueSeverity.Message) ? "Nothing changes on your PC until you click " + verb + "." : "Something needs your attention first: click " + verb + " to see what.");
                // While busy the seal waits instead of offering Update.
                SealKind = Busy ? "wait" : "update";
                SealTitle = verb.ToUpperInvariant();
                SealSub = plan.DownloadBytes > 0 ? Units.Bytes(plan.DownloadBytes) : "ready";
                ShowDetailsLink = true;
            }
            else if (StatusKind == "ok")
            {
                // Up-to-date layout: lit 4 marks every station done.
                lit = 4;
                sub[0] = sub[1] = sub[2] = "done";
                HomeEyebrow = "UP TO DATE";
                HomeTitle = "Ready to play";
                var modNames = mods.OrderBy(x => x.IsCore() ? 0 : 1).Select(x => x.DisplayName()).ToList();
                // When the launcher list already has the modules ticked the text says so;
                // otherwise it names the modules to tick, core first.
                HomeLede = modNames.Count == 0 ? "Your mods match the server."
                    : LauncherStatusKind == "ok"
                        ? "Your mods match the server, and " + (modNames.Count == 2 ? "both modules are" : "the modules are") + " ticked in the Bannerlord launcher."
                        : "Your mods match the server. In the Bannerlord launcher, tick " + (modNames.Count == 2 ? "both modules: " : modNames.Count == 1 ? "the module " : "all the modules: ") + Join(modNames) + ".";
                SealKind = Busy ? "wait" : "play";
                SealTitle = "PLAY";
                SealSub = null;
                // The caption reuses the launch hint, reworded from "Opens" to "Starts" and
                // without the official-launcher remark.
                SealCaption = LaunchHint == null ? null : LaunchHint.Replace("Opens", "Starts").Replace(" (official launcher)", "");
            }
            else if (StatusKind == "checking")
            {
                // -1 leaves every station unlit.
                lit = -1;
                HomeEyebrow = "CHECKING";
                HomeTitle = "Checking for updates";
                HomeLede = "Comparing your mod files with the server. This takes a few seconds.";
                SealKind = "wait"; SealTitle = "···"; SealSub = "checking";
            }
            else if (StatusKind == "paused" && HasGame)
            {
                // A server notice still lets the player launch.
                lit = -1;
                HomeEyebrow = "BATTLE IN PROGRESS";
                HomeTitle = StatusTitle;
                HomeLede = StatusDetail;
                SealKind = Busy ? "wait" : "play";
                SealTitle = "PLAY"; SealSub = null;
                SealCaption = "Already up to date? Play as usual.";
            }
            else
            {
                // Remaining cases: no game, a rollback offer or a failed check; without a game the
                // seal becomes Locate.
                lit = -1;
                HomeEyebrow = !HasGame ? "GAME NOT FOUND" : RollbackOffered ? "OLDER RELEASE OFFERED" : "COULD NOT CHECK";
                HomeTitle = StatusTitle;
                HomeLede = HasGame ? StatusDetail : "Bannerlord was not found on this PC. Click Locate and choose the game folder: the one that contains 'bin' and 'Modules'.";
                if (HasGame)
                {
                    SealKind = Busy ? "wait" : "play"; SealTitle = "PLAY"; SealSub = null;
                    SealCaption = RollbackOffered ? "Nothing changes until you accept the rollback." : "Your mods could not be compared with the server.";
                }
                else { SealKind = "locate"; SealTitle = "LOCATE"; SealSub = "the game"; SealCaption = "Choose the Bannerlord folder."; }
            }
            // Any other busy work shows the waiting dots instead of a stale percentage or label.
            if (Busy && !_installing && SealKind == "wait" && StatusKind != "checking") { SealTitle = "···"; SealSub = "please wait"; }

            // Station states from lit: with lit 2, stations 0 and 1 are done, 2 is active and 3 is
            // to do; lit 4 makes all four done and -1 makes all four to do.
            for (int s = 0; s < 4; s++)
            {
                var st = Stations[s];
                st.State = lit < 0 ? "todo" : (lit == 4 || s < lit ? "done" : s == lit ? "active" : "todo");
                st.Note = sub[s];
                // The left line of a station lights when that station is reached, the right one
                // when it is passed: with lit 2, lines are lit on the right of 0 and 1 and on the
                // left of 1 and 2.
                st.LeftLit = s > 0 && lit >= s;
                st.RightLit = lit > s;
            }

            // The tick offer shows on Home only when up to date, not installing, the card is shown
            // and the list is not already ticked.
            OfferTick = StatusKind == "ok" && !_installing && ShowLauncherCard && LauncherStatusKind != "ok";
            HomeLauncherResult = StatusKind == "ok" && !_installing ? _launcherMessage : null;
            HomeWarning = HasGame ? GameNote : null;
            // Check Again is offered after an error or a notice, with a game and while idle.
            CanCheckAgain = HasGame && (StatusKind == "error" || StatusKind == "paused") && !Busy;
            CommandRequery();
        }

        /// <summary>
        /// Drops a leading v or V only when a digit follows: "v1.2" becomes "1.2", while "vault"
        /// and "V" stay as they are; null or empty gives "".
        /// </summary>
        private static string Ver(string v) { return string.IsNullOrEmpty(v) ? "" : (v.Length > 1 && (v[0] == 'v' || v[0] == 'V') && char.IsDigit(v[1]) ? v.Substring(1) : v); }

        /// <summary>
        /// Short teaser from the release notes: the first line with text once bullet marks are
        /// stripped.
        /// </summary>
        static string Teaser(string notes)
        {
            if (string.IsNullOrEmpty(notes)) return null;
            // Leading dashes, asterisks, bullets, middle dots and spaces are removed, so "- Fixed
            // crash" gives "Fixed crash".
            var first = notes.Split('\n').Select(l => l.Trim().TrimStart('-', '*', '•', '·', ' ').Trim()).FirstOrDefault(l => l.Length > 0);
            if (first == null) return null;
            // Lines over 70 characters are cut to 67 and given an ellipsis, so an 80-character
            // line becomes 67 characters plus "…".
            return first.Length > 70 ? first.Substring(0, 67).TrimEnd() + "…" : first;
        }

        // ---------------- Launcher mod list (LauncherData.xml) ----------------

        public string HomeWarning { get { return _homeWarning; } set { Set(ref _homeWarning, value); } } string _homeWarning;
        public string HomeLauncherResult { get { return _homeLauncherResult; } set { Set(ref _homeLauncherResult, value); } } string _homeLauncherResult;
        private LauncherSelection _launcherSel;
        /// <summary>
        /// Undo token from the last tick that changed the file; null when there is nothing to undo.
        /// </summary>
        private LauncherSelectionUndo _launcherUndo;
        /// <summary>
        /// The last tick or undo result; once set it replaces inspection of the file on the card.
        /// </summary>
        private string _launcherMessage;
        /// <summary>
        /// Set while a tick or undo runs, so the two cannot overlap.
        /// </summary>
        private bool _launcherWorking;
        private bool _showLauncherCard;
        private string _launcherStatus;
        private string _launcherStatusKind;
        private bool _canUndoLauncher;

        /// <summary>The launcher's list (LauncherData.xml); null when its path is unknown. Dev mode points at the test documents folder.</summary>
        private LauncherSelection LauncherSel
        {
            get
            {
                // Created on first use; while the path is unknown nothing is cached and the next
                // read tries again.
                if (_launcherSel != null) return _launcherSel;
                var path = IsDev ? Path.Combine(_svc.Paths.Home, "documents-test", "Mount and Blade II Bannerlord", "Configs", "LauncherData.xml") : LauncherSelection.DefaultPath();
                return path == null ? null : (_launcherSel = new LauncherSelection(path, new SystemProcessProbe(), null));
            }
        }

        /// <summary>
        /// The modules the launcher list should have ticked, taken from the installed manifest.
        /// </summary>
        IReadOnlyList<LauncherModule> LauncherMods() { return LauncherSelection.ModulesFor(_svc.InstalledManifest); }
        NewsHistory _newsHistory;

        RelayCommand _tickLauncherCmd;
        public RelayCommand TickLauncherModsCommand
        {
            // Available only when the card is shown and no tick or undo is running.
            get { return _tickLauncherCmd ?? (_tickLauncherCmd = new RelayCommand(() => TickLauncherModsAsync(automatic: false), () => !_launcherWorking && ShowLauncherCard)); }
        }
        RelayCommand _undoLauncherCmd;
        public RelayCommand UndoLauncherModsCommand
        {
            // Available only after a tick changed the file, and while nothing is running.
            get { return _undoLauncherCmd ?? (_undoLauncherCmd = new RelayCommand(() => UndoLauncherModsAsync(), () => !_launcherWorking && _launcherUndo != null)); }
        }
        RelayCommand _openNewsCmd;
        public RelayCommand OpenNewsCommand { get { return _openNewsCmd ?? (_openNewsCmd = new RelayCommand(OpenChronicles, () => ChroniclesUrl != null)); } }

        public bool ShowLauncherCard { get { return _showLauncherCard; } set { Set(ref _showLauncherCard, value); } }
        public string LauncherStatus { get { return _launcherStatus; } set { Set(ref _launcherStatus, value); } }
        public string LauncherStatusKind { get { return _launcherStatusKind; } set { if (Set(ref _launcherStatusKind, value)) RefreshLook(); } }
        public bool CanUndoLauncher { get { return _canUndoLauncher; } set { Set(ref _canUndoLauncher, value); } }
        public string LauncherFilePath => LauncherSel == null ? null : LauncherSel.FilePath;
        public bool AutoTickLauncherMods
        {
            get { return _svc.State.AutoTickLauncherMods; }
            set
            {
                if (_svc.State.AutoTickLauncherMods == value) return;
                _svc.State.AutoTickLauncherMods = value;
                _svc.SaveState();
                _svc.Log.Info("Tick the mods in the launcher after each update: " + (value ? "on" : "off"));
                Raise("AutoTickLauncherMods");
            }
        }

        /// <summary>
        /// The card needs a game, modules to tick and a known file path; otherwise it stays hidden
        /// and the status is left as it was.
        /// </summary>
        private void RefreshLauncherCard()
        {
            var mods = LauncherMods();
            ShowLauncherCard = HasGame && mods.Count > 0 && LauncherSel != null;
            CanUndoLauncher = _launcherUndo != null;
            if (!ShowLauncherCard) return;
            // A message from the last tick or undo wins over a new inspection, so the player keeps
            // seeing what was done.
            if (_launcherMessage != null) { LauncherStatus = _launcherMessage; return; }
            try
            {
                // Inspect reads the current file; only an already-ticked outcome sets the kind to
                // "ok", anything else clears it.
                var inspected = LauncherSel.Inspect(mods);
                LauncherStatus = inspected.Message;
                LauncherStatusKind = inspected.Outcome == LauncherSelectionOutcome.AlreadyTicked ? "ok" : null;
            }
            catch (Exception e) { LauncherStatus = null; _svc.Log.Detail("Launcher list not readable: " + e.Message); }
            // Now Inspect can say "already ticked", which may enable or disable the "Tick them" button on Play.
            CommandRequery();
        }

        /// <summary>
        /// Shows a tick or undo result and remembers its message for later refreshes of the card.
        /// </summary>
        private void ShowLauncherResult(LauncherSelectionResult r)
        {
            _launcherMessage = r.Message;
            LauncherStatus = r.Message;
            // Success is "ok", or "warn" when other entries were found; a failure is "error" and
            // any other outcome "warn".
            LauncherStatusKind = r.Ok ? (r.OtherLotREntries.Count > 0 ? "warn" : "ok")
                               : r.Outcome == LauncherSelectionOutcome.Failed ? "error" : "warn";
            CanUndoLauncher = _launcherUndo != null;
            RefreshLook();
        }

        /// <summary>Ticks the mods. Returns what to say to the player, or null when nothing was done.</summary>
        private async Task<string> TickLauncherModsAsync(bool automatic)
        {
            var sel = LauncherSel;
            var mods = LauncherMods();
            // Returns null without acting when the path or modules are unknown or another tick or
            // undo is running.
            if (sel == null || mods.Count == 0 || _launcherWorking) return null;
            _launcherWorking = true;
            CommandRequery();
            LauncherSelectionResult r;
            // The file is changed on a worker thread; any exception becomes a failed result with
            // advice to tick the mods by hand.
            try { r = await Task.Run(() => sel.Apply(mods)); }
            catch (Exception e) { r = new LauncherSelectionResult { Outcome = LauncherSelectionOutcome.Failed, Message = "Could not change the launcher's mod list (" + e.Message + "). Tick the mods yourself in its Multiplayer tab." }; }
            finally { _launcherWorking = false; }
            // Only a change gives a new undo token, so an earlier token survives a tick that found
            // nothing to change.
            if (r.Outcome == LauncherSelectionOutcome.Changed) _launcherUndo = r.Undo;
            _svc.Log.Info((automatic ? "Automatic launcher tick (Settings option): " : "Launcher tick: ") + r.Message + " [" + sel.FilePath + "]");
            ShowLauncherResult(r);
            return r.Message;
        }

        private async Task UndoLauncherModsAsync()
        {
            var sel = LauncherSel;
            var undo = _launcherUndo;
            if (sel == null || undo == null || _launcherWorking) return;
            _launcherWorking = true;
            CommandRequery();
            LauncherSelectionResult r;
            try { r = await Task.Run(() => sel.Undo(undo)); }
            catch (Exception e) { r = new LauncherSelectionResult { Outcome = LauncherSelectionOutcome.Failed, Message = "Could not undo (" + e.Message + ")." }; }
            finally { _launcherWorking = false; }
            // The token is dropped only when the undo really changed the file; a failed undo keeps
            // it for another try.
            if (r.Outcome == LauncherSelectionOutcome.Changed) _launcherUndo = null;
            _svc.Log.Info("Launcher tick undo: " + r.Message);
            ShowLauncherResult(r);
        }

        /// <summary>After an update, tick the mods in the launcher for next time, if the player asked us to.</summary>
        private async Task<string> AfterInstallLauncherTickAsync()
        {
            // Runs only when the player turned on automatic ticking in Settings.
            if (!_svc.State.AutoTickLauncherMods) return null;
            return await TickLauncherModsAsync(automatic: true);
        }

        // ---------------- News (the mod team's "What's new", see ReleaseNews / NewsHistory) ----------------

        private async Task LoadSiteNewsAsync()
        {
            // A fetch already running makes later calls return, so overlapping checks do not fetch
            // twice.
            if (_siteNewsLoading) return;
            _siteNewsLoading = true;
            try
            {
                // One call returns the news and the next-battle dates.
                var hub = await Task.Run(() => _svc.FetchSiteHubAsync(CancellationToken.None));
                if (hub != null)
                {
                    _siteNews = hub.News;
                    RefreshNews();
                    // Musters are replaced only when the list is not empty, so an empty answer
                    // keeps the known event dates.
                    if (hub.Musters.Count > 0) { _siteMusters = hub.Musters; UpdateCountdown(); }
                }
            }
            catch (Exception e) { _svc.Log.Detail("Site news: " + e.Message); }
            finally { _siteNewsLoading = false; }
        }
        /// <summary>
        /// Site news items; null until the first fetch succeeds, and SiteNews.For receives it
        /// either way.
        /// </summary>
        private List<SiteNewsItem> _siteNews;
        /// <summary>
        /// Event dates from the site; read by UpdateCountdown and by CheckAsync's scheduling, and
        /// null until the first fetch succeeds.
        /// </summary>
        private List<Muster> _siteMusters;
        private bool _siteNewsLoading;

        public string NewsHeading { get { return _newsHeading; } set { Set(ref _newsHeading, value); } } string _newsHeading;
        public string NewsBody { get { return _newsBody; } set { Set(ref _newsBody, value); } } string _newsBody;
        public string NewsNote { get { return _newsNote; } set { Set(ref _newsNote, value); } } string _newsNote;
        public string NewsSignatureText { get { return _newsSignatureText; } set { Set(ref _newsSignatureText, value); } } string _newsSignatureText;
        public string NewsSource { get { return _newsSource; } set { Set(ref _newsSource, value); } } string _newsSource;

        // "What's new" panel: the latest entry that has been seen, what this release is, and previous ones.
        public string NewsVersion { get { return _newsVersion; } set { Set(ref _newsVersion, value); } } string _newsVersion;
        public string NewsTeaser { get { return _newsTeaser; } set { Set(ref _newsTeaser, value); } } string _newsTeaser;
        public ObservableCollection<NewsEntry> PreviousNews { get; } = new ObservableCollection<NewsEntry>();

        /// <summary>The team's web page with the full notes, or null.</summary>
        public string ChroniclesUrl => ReleaseNews.ChroniclesUrl(_svc.Config.BaseUrl);

        /// <summary>
        /// Fills the What's new panel: the site news entry for the event version when there is one,
        /// otherwise notes from the pending or installed manifest.
        /// </summary>
        private void RefreshNews()
        {
            try
            {
                // The history file is opened on first use.
                if (_newsHistory == null) _newsHistory = new NewsHistory(NewsHistory.DefaultFile(_svc.Paths));
                var installed = _svc.InstalledManifest;
                var pending = _latest != null && _latest.Error == null ? _latest.Manifest : null;
                bool changed = false;
                // Everything seen while this copy of the updater has been running keeps a copy of its notes, so
                // "what was new" survives the next update and works when nothing is installed yet.
                if (installed != null) changed |= _newsHistory.Record(ReleaseNews.FromManifest(installed, "en"));
                if (pending != null) changed |= _newsHistory.Record(ReleaseNews.FromManifest(pending, "en"));
                // The history is saved only when recording added something.
                if (changed) _newsHistory.Save();

                // A pending release wins over the installed one, so the panel shows what the
                // update brings.
                var manifest = pending ?? installed;
                var current = ReleaseNews.FromManifest(manifest, "en");
                var eventVersion = (manifest != null ? manifest.Modules.FirstOrDefault(x => string.Equals(x.Role, "event", StringComparison.Ordinal)) : null)?.Version;
                // Looks up site news for the version of the module with the role "event"; a null
                // result falls back to the manifest notes.
                var site = SiteNews.For(_siteNews, eventVersion);
                NewsHeading = site != null ? SiteNews.Heading(site) : ReleaseNews.Heading(current);
                NewsBody = site != null ? SiteNews.Body(site) : ReleaseNews.Body(current);
                var shortVersion = Ver(eventVersion);
                // The short event version is used as the label, or the manifest news title when
                // there is no version.
                NewsVersion = shortVersion.Length > 0 ? shortVersion : current != null ? current.Title : null;
                // The teaser is the site entry title, or the first line of the manifest notes
                // through Teaser.
                NewsTeaser = site != null ? site.Title : Teaser(current?.Notes);
                NewsSignatureText = site != null ? null : SignatureText;
                NewsSource = site != null ? "From the Chronicles on the website. Display only: what gets installed is always checked against the team's signature." : null;
                // "Arrives with the update" needs a pending release different from the installed
                // one and a plan with changes; with nothing installed the note says it arrives
                // with the install.
                NewsNote = current != null && installed != null && pending != null && pending.ReleaseId != installed.ReleaseId
                           && _latest.Plan != null && _latest.Plan.HasChanges
                    ? "Arrives with the update (not installed yet)."
                    : current != null && installed == null ? "Arrives when you install the mod." : null;
                PreviousNews.Clear();
                // Up to three earlier entries, from the site when it matched, otherwise from the
                // local history.
                foreach (var e in site != null ? SiteNews.Previous(_siteNews, site, 3) : _newsHistory.Previous(current, 3)) PreviousNews.Add(e);
            }
            catch (Exception e) { _svc.Log.Detail("What's new: " + e.Message); }
        }

        /// <summary>
        /// Opens the full notes page when a URL is known; a failure to open is only logged.
        /// </summary>
        private void OpenChronicles()
        {
            var url = ChroniclesUrl;
            if (url == null) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { _svc.Log.Warn(e.Message); }
        }
    }

}
