using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Headless;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Security;
using Lotr.Updater.Core.SelfUpdate;
using Lotr.Updater.Platform;

namespace Lotr.Updater
{
    /// <summary>
    /// What the command line asked for. Pure parsing, so it is testable.
    ///
    /// `--server/--game/--home/--trust` are honoured ONLY with `--dev`; a
    /// release build ignores them.
    /// </summary>
    public sealed class StartOptions
    {
        public bool Dev { get; private set; }
        public string Server { get; private set; }
        public string Game { get; private set; }
        public string Home { get; private set; }
        /// <summary>
        /// `--tour <dir>`: a READY-MADE installed tree the tour copies in instead
        /// of downloading (dev only).
        /// </summary>
        public string TourDir { get; private set; }
        public bool Uninstall { get; private set; }

        /// <summary>
        /// `--minimized`: what the Windows start-up entry passes. Start to tray
        /// only — do not open the window, do not check, do not update.
        /// </summary>
        public bool Minimized { get; private set; }

        /// <summary>
        /// `--safe-mode`: render everything in software, day one. The way back
        /// onto the window a bad video driver would hide.
        /// </summary>
        public bool SafeMode { get; private set; }

        /// <summary>
        /// `--dev-self-install`: let a dev build run the self-install too, against
        /// `--home`, so the whole copy-and-relaunch path is exercised.
        /// </summary>
        public bool DevSelfInstall { get; private set; }

        /// <summary>`--rollback-updater`: turn the last updater update back (internal).</summary>
        public bool RollbackUpdater { get; private set; }

        /// <summary>`--after &lt;pid&gt;`: wait for this process to exit before doing anything.</summary>
        public int AfterPid { get; private set; }

        // --- headless / agent ---

        public bool Headless { get; private set; }
        public string Report { get; private set; }
        public bool CheckOnly { get; private set; }
        public bool SelfUpdateCheck { get; private set; }
        public bool SendSupport { get; private set; }

        public string Error { get; private set; }

        public List<string> TrustPem { get; } = new List<string>();

        /// <summary>
        /// A separate data root only with --dev and --home; every other start uses the default
        /// paths.
        /// </summary>
        public UpdaterPaths PathsForInstance()
            => Dev && Home != null ? new UpdaterPaths(Home) : UpdaterPaths.Default();

        public static StartOptions Parse(string[] args)
        {
            var o = new StartOptions();
            int i = 0;
            string Next()
            {
                // A flag given as the last argument gets null rather than reading past the end of
                // the array; the checks below then treat the value as missing.
                if (i + 1 >= args.Length) return null;
                return args[++i];
            }
            for (; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--dev": o.Dev = true; break;
                    case "--server": o.Server = Next(); break;
                    case "--game": o.Game = Next(); break;
                    case "--home": o.Home = Next(); break;
                    case "--trust": { var p = Next(); if (p != null && File.Exists(p)) o.TrustPem.Add(File.ReadAllText(p)); break; }
                    case "--tour": o.TourDir = Next(); break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--minimized": o.Minimized = true; break;
                    case "--safe-mode": o.SafeMode = true; break;
                    case "--dev-self-install": o.DevSelfInstall = true; break;
                    case "--rollback-updater": o.RollbackUpdater = true; break;
                    // A missing or non-numeric PID parses as 0, and Run skips waiting for any PID
                    // that is not above 0.
                    case "--after": { int.TryParse(Next(), out var pid); o.AfterPid = pid; break; }
                    case "--headless": o.Headless = true; break;
                    case "--report": o.Report = Next(); break;
                    case "--check-only": o.CheckOnly = true; break;
                    case "--self-update": o.SelfUpdateCheck = true; break;
                    case "--send-support": o.SendSupport = true; break;
                }
            }

            if (o.Dev)
            {
                // A dev server must be an absolute loopback URL, so dev runs only ever talk to
                // this machine.
                if (o.Server == null || !Uri.TryCreate(o.Server, UriKind.Absolute, out var u) || !u.IsLoopback)
                    o.Error = "--dev needs --server http://localhost:<port>/";
                // When several dev requirements fail, the last check wins, so only one error is
                // reported.
                if (o.Home == null) o.Error = "--dev needs --home <folder>";
                if (o.Game == null) o.Error = "--dev needs --game <fake game folder>";
            }
            else
            {
                // Without --dev every dev-only value is wiped, so a release start cannot be
                // pointed at another server, home, game folder or key.
                o.Server = null; o.Game = null; o.Home = null; o.TrustPem.Clear();
                o.TourDir = null;          // the tour tree is a dev tool, nothing more
                if (o.Headless)
                    o.Error = "--headless is a development option: it needs --dev";
                // Headless and its options are cleared after the error is set, so Run returns
                // early through the headless branch only in dev.
                o.Headless = false; o.Report = null;
                o.CheckOnly = false; o.SelfUpdateCheck = false; o.SendSupport = false;
                o.DevSelfInstall = false; // the button must not install a dev reality
            }
            return o;
        }
    }

    public static class Program
    {
        /// <summary>An embedded-DLL assembly loaded, by simple name.</summary>
        static readonly Dictionary<string, Assembly> Loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static string[] Args { get; private set; } = new string[0];
        public static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(90);
        public static readonly TimeSpan HealthGraceAfterExit = TimeSpan.FromSeconds(20);

        [STAThread]
        public static int Main(string[] args)
        {
            // Our DLLs are embedded so the updater can still repair them from a
            // broken tree.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            Args = args ?? new string[0];

            // Before ANY WPF type is touched. PresentationFramework needs .NET
            // Framework 4.8, and without this gate every PC that did not install
            // the right framework simply died at once, with nothing on its screen.
            if (!NetFrameworkGate()) return 3;

            return Run(Args);
        }

        /// <summary>
        /// Kept out of line so the JIT compiles Main without loading the WPF types the gate guards
        /// against.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool NetFrameworkGate() => StartupGuard.NetFrameworkIsSupported();

        /// <summary>The updater's version, major.minor.build.</summary>
        public static string Version => typeof(Program).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Where the running updater lives: the swap target and the thing to restart.
        /// </summary>
        public static string ExePath => Assembly.GetEntryAssembly().Location;

        /// <summary>The arguments to restart with, waiting for this process to exit first.</summary>
        public static string RestartArguments(bool minimized)
        {
            var keep = new List<string>();
            for (int i = 0; i < Args.Length; i++)
            {
                var a = Args[i].ToLowerInvariant();
                // "--after" takes its value with it, so the PID after it is skipped too.
                if (a == "--after") { i++; continue; }          // one-shot hand-offs
                if (a == "--rollback-updater" || a == "--minimized") continue;
                keep.Add(Args[i]);
            }
            if (minimized) keep.Add("--minimized");
            // "--after <this PID>" is always added last, so the restarted copy waits for this
            // process to exit before it starts.
            keep.Add("--after");
            keep.Add(Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return JoinArgs(keep);
        }

        /// <summary>
        /// Kept out of line for the same reason: compiling Run touches App and other WPF types,
        /// which must happen only after the gate has passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            var o = StartOptions.Parse(args);
            // Waits at most 30 s in WaitForExit, so a hung predecessor cannot block this start
            // forever.
            if (o.AfterPid > 0) WaitForExit(o.AfterPid);

            if (o.Headless && o.Error != null)
            {
                // A headless run with bad options still leaves a report, because the caller reads
                // the file rather than the exit code alone.
                if (o.Report != null) File.WriteAllText(o.Report, "error=" + o.Error + "\nresult=FAIL\n");
                return 2;
            }

            var paths = o.PathsForInstance();
            var log = new UpdaterLog(paths.LogDir);
            StartupGuard.Init(log, paths, Version);
            StartupGuard.Trace("Main: LotRMPUpdater " + Version + " from " + ExePath + (args.Length > 0 ? " · " + JoinArgs(args) : ""));

            try
            {
                // The self-update and self-install steps are skipped for bad options, an uninstall
                // or a tour, so those runs act on the copy exactly as it was started.
                if (o.Error == null && !o.Uninstall && o.TourDir == null)
                {
                    int? swapped = SelfUpdateAtStart(o, args, paths, log);
                    // Any non-null result means another process now owns the session, and this one
                    // must exit before opening a window or taking the lock.
                    if (swapped != null) return swapped.Value;   // replaced this copy; a new one is running

                    // A headless run resolves the self-install itself, so the
                    // answer comes back as a report instead of a window.
                    if (o.Headless) return RunHeadless(o);

                    int? installed = SelfInstallAtStart(o, paths, log);
                    if (installed != null) return installed.Value;
                }

                // With no lock taken (instance null), the second-start check is skipped and the
                // window opens regardless.
                using (var instance = o.Error == null && o.TourDir == null && !o.Uninstall
                    ? SingleInstance.TryAcquire(paths, Version) : null)
                {
                    if (instance != null && !instance.IsFirst)
                    {
                        int? second = SecondStart(instance, o, paths, log);
                        if (second != null) return second.Value;
                    }

                    StartupGuard.ChooseRenderMode(o);
                    var app = new App(o, instance);
                    app.InitializeComponent();
                    StartupGuard.Trace("application created");
                    return app.Run();
                }
            }
            catch (Exception ex)
            {
                // The last resort: there is no console on this application.
                return StartupGuard.Fatal(ex, "start-up");
            }
        }

        static void WaitForExit(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(30_000); }
            catch (ArgumentException) { }       // already gone
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Paths are compared in full form, ignoring case and a trailing backslash, as Windows
        /// paths are.
        /// </summary>
        static bool SameFile(string a, string b)
            => string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        static Process StartExe(string exe, string arguments)
            => Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });

        /// <summary>
        /// Swap a pending updater update in and start the new copy — before
        /// anything is open, and on the SAME deal as every other updater update.
        /// A swap whose replacement will not run is turned back,
        /// by the copy parked beside it, on the next start.
        ///
        /// Returns the process exit code to leave with, or null to carry on —
        /// carry on means either there was no swap, or this is the FRESH copy
        /// that has just won one.
        /// </summary>
        static int? SelfUpdateAtStart(StartOptions o, string[] args, UpdaterPaths paths, UpdaterLog log)
        {
            // The relaunched copy must not roll back again, nor wait for this one.
            var strip = new List<string>();
            foreach (var a in args)
                if (!string.Equals(a, "--rollback-updater", StringComparison.OrdinalIgnoreCase)) strip.Add(a);
            // The relaunched copy must not wait for a PID that will be this process or a process
            // already gone.
            string[] forUs = StripAfter(strip.ToArray());

            // --- the grace pass ---
            //
            // A copy on probation counts its starts; one that never proves
            // itself is turned back to the previous version.
            if (!o.Headless && !o.RollbackUpdater && File.Exists(paths.InstalledExe) && SameFile(ExePath, paths.InstalledExe))
            {
                var probation = SelfUpdateProbation.Load(paths);
                var verdict = SelfUpdateProbation.AtStart(probation, Version, File.Exists(paths.PreviousExe));
                if (verdict == SelfUpdateProbation.Verdict.OnProbation)
                {
                    // Count the start, so a copy that throws before it can prove
                    // itself still reaches the limit. Written before the window
                    // opens, which can throw.
                    probation.Starts++;
                    try { probation.Save(paths); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                    StartupGuard.Trace("new updater on probation, start " + probation.Starts);
                }
                else if (verdict == SelfUpdateProbation.Verdict.RollBack)
                {
                    log.Error("Updater " + Version + " did not start properly after its update (" + probation.Starts
                        + " tries); going back to " + (probation.PreviousVersion ?? "the previous version") + ".");
                    return RollBackAndRelaunch(paths, log, forUs, Version, null);
                }
            }
            // --- end of the grace pass ---

            // The version a pending update asks for, remembered across the swap.
            string wantVersion = PendingSelfUpdate.Load(paths)?.Version;

            SwapOutcome outcome;
            try
            {
                outcome = o.RollbackUpdater
                    ? SelfUpdateSwap.Rollback(paths, log)
                    : SelfUpdateSwap.ApplyPending(paths, ExePath, Version, log);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log.Error("Self-update at start-up failed: " + ex.Message);
                // Returning null means this copy carries on as it is.
                return null;                       // carry on; try again next start
            }

            if (o.RollbackUpdater && outcome.Swapped)
            {
                // The release just bought back was broken here: do not sell it again.
                SkipUpdaterVersion(paths, Version);
                SelfUpdateProbation.Clear(paths);
            }

            if (!outcome.Swapped) return null;

            // Leave a ticket for the new copy, so a broken swap on THIS start is
            // turned back rather than left in place.
            bool ticketed = !o.RollbackUpdater && !o.Headless && wantVersion != null;
            if (ticketed)
            {
                try
                {
                    new SelfUpdateProbation
                    {
                        Version = wantVersion,
                        PreviousVersion = Version,
                        Starts = 0,
                        SwappedAtUtc = DateTime.UtcNow.ToString("o"),
                    }.Save(paths);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Without a saved record the new copy has nothing to delete, so waiting for it
                    // would always time out and roll back a working update.
                    ticketed = false;
                }
            }

            StartupGuard.Trace(outcome.Message + "; starting " + outcome.RelaunchExe);

            Process child;
            try
            {
                // Same arguments, so an elevated start stays elevated.
                child = StartExe(outcome.RelaunchExe, JoinArgs(forUs));
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException)
            {
                // The new copy would not even start, and THIS one is the only
                // one. Whatever is left of the swap must not survive it.
                log.Error("The new updater did not start (" + ex.Message + "); rolling back.");
                // A rollback start that cannot relaunch leaves things alone, so a failed rollback
                // is not rolled back again.
                if (!o.RollbackUpdater)
                {
                    SelfUpdateSwap.Rollback(paths, log);
                    SelfUpdateProbation.Clear(paths);
                    if (wantVersion != null) SkipUpdaterVersion(paths, wantVersion);
                }
                return null;
            }

            using (child)
            {
                // Process.Start can return null when no new process is created; that counts as
                // handed over.
                if (child == null) return 0;

                // Headless stays and mirrors the exit code.
                if (o.Headless)
                {
                    child.WaitForExit();
                    return child.ExitCode;
                }

                // Without a ticket there is nothing to wait for.
                if (!ticketed) return 0;

                var sw = Stopwatch.StartNew();
                if (HealthWait.WaitHealthy(
                        () => File.Exists(SelfUpdateProbation.FileOf(paths)),
                        () => child.HasExited,
                        HealthTimeout, HealthGraceAfterExit,
                        () => sw.Elapsed, Thread.Sleep))
                {
                    return 0;                      // the new copy proved itself, with a window up
                }

                // It never opened. Put the old copy back and start it — the
                // user gets a working updater, not a gone one.
                log.Error("Updater " + wantVersion + " did not start properly "
                    + (child.HasExited ? "(it exited with code " + SafeExitCode(child) + " and did not come back)"
                                       : "(no window within " + HealthTimeout.TotalSeconds + " s)")
                    + "; going back to " + Version + ".");

                // The failed child is killed by its PID before the rollback, so it cannot hold the
                // files being replaced.
                return RollBackAndRelaunch(paths, log, forUs, wantVersion, child.Id) ?? 0;
            }
        }

        static string SafeExitCode(Process p)
        {
            try { return p.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return "?"; }
        }

        static string[] StripAfter(string[] args)
        {
            var k = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--after", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                k.Add(args[i]);
            }
            return k.ToArray();
        }

        /// <summary>
        /// Keep the updater off a release it has been seen NOT TO START. A later
        /// one is still offered — never a loop back to the same build.
        /// </summary>
        static void SkipUpdaterVersion(UpdaterPaths paths, string version)
        {
            var s = UpdaterState.Load(paths.StateFile);
            s.SkippedUpdaterVersion = version;
            try { s.Save(paths.StateFile); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Turn the updater's last update back and start the previous copy.
        /// Returns 0 when the old one is running, null when even that failed.
        /// </summary>
        static int? RollBackAndRelaunch(UpdaterPaths paths, UpdaterLog log, string[] args, string badVersion, int? childPid)
        {
            var peers = new List<Process>();
            if (childPid != null)
            {
                try { peers.Add(Process.GetProcessById(childPid.Value)); }
                catch (Exception) { }
            }
            // Every other copy of the installed exe is also killed, but the child is not listed
            // twice.
            peers.AddRange(PeerProcesses.Running(paths.InstalledExe).Where(x => childPid == null || x.Id != childPid.Value));
            PeerProcesses.Kill(peers, log.Warn);

            SwapOutcome rolled;
            try { rolled = SelfUpdateSwap.Rollback(paths, log); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { rolled = SwapOutcome.None(ex.Message); }
            // Probation is cleared and the version skipped even when the rollback failed, so the
            // bad build is not tried again in a loop.
            SelfUpdateProbation.Clear(paths);
            SkipUpdaterVersion(paths, badVersion);

            if (!rolled.Swapped)
            {
                log.Error("Automatic rollback of the updater failed (" + rolled.Message + ").");
                return null;
            }

            log.Warn("Updater " + badVersion + " was rolled back automatically; it will not be offered again "
                + "(a later version will).");

            try
            {
                using (StartExe(paths.InstalledExe, JoinArgs(args))) { }
                return 0;
            }
            catch (Exception inner) when (inner is System.ComponentModel.Win32Exception || inner is IOException)
            {
                log.Error("Could not start the previous updater: " + inner.Message);
                return null;
            }
        }

        /// <summary>
        /// When the .exe is somewhere without a working data root, get to where
        /// there is one. See <see cref="SelfInstallPolicy"/>.
        ///
        /// Returns the exit code to leave with — 0 when another copy now owns the
        /// session — or null to carry on.
        /// </summary>
        static int? SelfInstallAtStart(StartOptions o, UpdaterPaths paths, UpdaterLog log)
        {
            if (o.Error != null || o.Uninstall || o.TourDir != null) return null;
            // A headless run handles its own exe, and a dev run reinstalls only when asked with
            // --dev-self-install.
            if (o.Headless) return null;                       // manages its own .exe
            if (o.Dev && !o.DevSelfInstall) return null;

            bool haveCopy = File.Exists(paths.InstalledExe);
            bool same = haveCopy && SameFile(ExePath, paths.InstalledExe);
            string installed = haveCopy && !same ? PeerProcesses.VersionOf(paths.InstalledExe) : null;
            var action = SelfInstallPolicy.Decide(same, Version, haveCopy, installed);
            StartupGuard.Trace("self-install: " + action + (installed != null ? " (installed copy " + installed + ")" : ""));
            if (action == SelfInstallAction.None) return null;

            if (action == SelfInstallAction.CopyThenRelaunch)
            {
                // Decided OUTSIDE the lock, which is then held across the copy
                // and the relaunch — see SelfInstall.CopyIn.
                var result = SelfInstall.CopyIn(paths, log, () => TakeOverForCopy(paths, o, log));
                // PeerKept means the running peer stays and owns the session, so this copy exits
                // with 0.
                if (result == SelfInstall.CopyResult.PeerKept) return 0;
                if (result != SelfInstall.CopyResult.Copied) return null;
                SelfInstall.Ensure(paths, Version, log, SelfInstall.TargetsFor(o, paths));
            }

            try
            {
                // The restart waits on this PID, so the installed copy starts only after this one
                // has exited.
                using (StartExe(paths.InstalledExe, RestartArguments(o.Minimized))) { }
                log.Info("Started the installed updater (" + paths.InstalledExe + "); this copy (" + ExePath + ") can be deleted.");
                return 0;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException)
            {
                // Better to run wrongly-placed once than not at all.
                log.Warn("Could not start the installed updater (" + ex.Message + "); running from here.");
                // null here means this copy runs from where it is, in the wrong place.
                return null;
            }
        }

        /// <summary>
        /// An updater already running, which must be displaced by the one
        /// about to be copied over it.
        /// </summary>
        static SelfInstall.TakeOver TakeOverForCopy(UpdaterPaths paths, StartOptions o, UpdaterLog log)
        {
            // TryAcquire, not `instance` from Run: that one is not acquired yet.
            var instance = SingleInstance.TryAcquire(paths, Version);
            // The lock is held and handed back, so no other copy can start between the copy and
            // the relaunch.
            if (instance.IsFirst) return new SelfInstall.TakeOver { Lock = instance };
            // Any result from a forced second start means the peer did not give up the lock, so
            // this lock is released and the peer is kept.
            if (SecondStart(instance, o, paths, log, forceTakeOver: true) != null) { instance.Dispose(); return new SelfInstall.TakeOver { PeerKept = true }; }
            return new SelfInstall.TakeOver { Lock = instance };
        }

        static int? SecondStart(SingleInstance instance, StartOptions o, UpdaterPaths paths, UpdaterLog log, bool forceTakeOver = false)
        {
            var peer = instance.ReadPeer();
            // A peer that cannot be read passes a null version to the policy.
            bool takeover = forceTakeOver || SecondStartPolicy.ShouldTakeOver(Version, peer?.Version);

            // A start with Windows has nothing to do when an updater that need
            // not be displaced is already running: at sign-in the tray is enough.
            if (!takeover && o.Minimized)
            {
                StartupGuard.Trace("already running (PID " + peer?.Pid + "); a start with Windows has nothing to do");
                return 0;
            }

            // An older peer is displaced without being asked. `forceTakeOver`
            // asks it for the lock — so it closes — which is how the old window
            // goes on the day the file under it is replaced.
            var outcome = SecondStartPolicy.Run(instance, takeover, SecondStartPolicy.AnswerTimeout, SecondStartPolicy.ExitTimeout);
            StartupGuard.Trace("another updater runs (" + (peer != null ? "PID " + peer.Pid + ", " + peer.Version : "older version")
                + "): " + (takeover ? "asked it to exit" : "asked it to show itself") + " -> " + outcome);
            if (outcome == SecondStartOutcome.ShowExisting) return 0;   // we are done; the other has the window
            if (outcome == SecondStartOutcome.TookOver)
            {
                log.Info("Took over from the updater " + (peer?.Version ?? "0.1.x") + " that was running.");
                return null;
            }

            // It would not give the lock up. Work out whose problem that is.
            bool sandbox = o.Dev || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOTR_UPDATER_HOME"));
            var strays = PeerProcesses.Find(paths, sandbox, peer?.Pid);
            // With no process found, the lock may belong to one that is just exiting, so waiting
            // is tried before asking the user.
            if (strays.Count == 0 && instance.WaitOwnership(TimeSpan.FromSeconds(5))) return null;

            // Every process found is older than this one: close it quietly —
            // there is nothing of its version to lose — and take over rather
            // than asking.
            if (peer == null && takeover && strays.Count > 0
                && strays.All(x => AppVersions.Compare(PeerProcesses.VersionOf(PeerProcesses.PathOf(x)), Version) < 0))
            {
                log.Info("An older updater (0.1.x) is running; it is closed so this version takes over.");
            }
            else
            {
                log.Warn("The updater already running (" + (peer != null ? "PID " + peer.Pid : "unknown PID") + ") does not answer.");
                bool ok = StartupGuard.Message(
                    "The updater is already running but not responding.\n\n"
                    + "Close it and start again?\n\n"
                    + "OK: close it and restart.     Cancel: leave it as it is.",
                    StartupGuard.MB_OKCANCEL | StartupGuard.MB_ICONWARNING) == StartupGuard.IDOK;
                if (!ok)
                {
                    // Processes not killed are disposed here, because Kill is the only other place
                    // that releases them.
                    foreach (var p in strays) p.Dispose();
                    return 0;
                }
            }

            PeerProcesses.Kill(strays, log.Warn);
            if (instance.WaitOwnership(TimeSpan.FromSeconds(10))) return null;     // it was that lock, after all

            log.Error("The other updater could not be closed.");
            StartupGuard.Message(
                "The other updater could not be closed. Restart your PC, then start the updater again.",
                StartupGuard.MB_ICONERROR);
            return 1;
        }

        static int RunHeadless(StartOptions o)
        {
            var cfg = new UpdaterConfig
            {
                AppVersion = Version,
                // Only reached with --dev, which requires a loopback server.
                Dev = true,
                BaseUrl = o.Server,
                FixedGamePath = o.Game,
                CurrentExe = ExePath,
            };
            cfg.TrustedKeysPem.AddRange(o.TrustPem);

            // The home path is never null here, because --headless requires --dev and --dev
            // requires --home.
            var service = new UpdaterService(cfg, new UpdaterPaths(o.Home),
                null, null, null, new NoGameProcesses(), null, null, null, null);

            // Always leave a report: an agent reads it, not a console window.
            var sb = new System.Text.StringBuilder();
            int code;
            using (var w = new StringWriter(sb))
            {
                try
                {
                    code = HeadlessRunner.RunAsync(service,
                        new HeadlessOptions { CheckOnly = o.CheckOnly, SelfUpdate = o.SelfUpdateCheck, SendSupport = o.SendSupport },
                        w, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // The message is kept on one line so the report stays as key=value lines.
                    w.WriteLine("exception=" + ex.GetType().Name + ": " + ex.Message.Replace('\n', ' '));
                    w.WriteLine("result=FAIL");
                    code = 1;
                }
            }

            // The report defaults to the home folder; its folder is created first so the write
            // cannot fail on a new path.
            string reportPath = o.Report ?? Path.Combine(o.Home, "headless-report.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            // UTF-8 without a byte-order mark, so the first key reads cleanly.
            File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));
            return code;
        }

        // ---------------------------------------------------------------
        // Windows command-line quoting, so a path with a space survives a
        // restart intact.
        // ---------------------------------------------------------------
        internal static string JoinArgs(IEnumerable<string> args) => string.Join(" ", args.Select(Quote));

        static string Quote(string a)
        {
            // An empty argument is still quoted, so it stays a separate argument as "" instead of
            // vanishing.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in a)
            {
                if (c == '\\') { backslashes++; }
                else if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; }
                else { sb.Append('\\', backslashes); sb.Append(c); backslashes = 0; }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: a value
            // ending in "C:\dir\" becomes "C:\dir\\" with the quote around it.
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// A reference assembly not shipped beside the exe resolves to the
        /// matching DLL resource.
        /// </summary>
        static Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            // Only the simple name is matched, so any version or culture asked for resolves to the
            // one embedded "lib.<name>.dll".
            var name = new AssemblyName(e.Name).Name;
            lock (Loaded)
            {
                // The same simple name can be asked for more than once; a second Assembly.Load of
                // the same bytes would give a second, different copy of the assembly.
                if (Loaded.TryGetValue(name, out var cached)) return cached;
                using (var s = typeof(Program).Assembly.GetManifestResourceStream("lib." + name + ".dll"))
                {
                    if (s == null) return null;
                    var bytes = new byte[s.Length];
                    // Read in a loop because Stream.Read may return fewer bytes than asked; the
                    // loop stops once s.Length bytes are in.
                    int read = 0;
                    while (read < bytes.Length) read += s.Read(bytes, read, bytes.Length - read);
                    var asm = Assembly.Load(bytes);
                    Loaded[name] = asm;
                    return asm;
                }
            }
        }
    }

    /// <summary>A headless run sees no game processes.</summary>
    internal sealed class NoGameProcesses : IProcessProbe
    {
        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses() => new RunningProcessInfo[0];
    }
}
