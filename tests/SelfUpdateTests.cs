/*
 * Covers the updater's own update cycle against a local test server: choosing the newest signed
 * build on a channel, refusing builds whose hash or signing key does not check, staging, and
 * swapping the installed exe while keeping a previous copy that can be rolled back. It also covers
 * the probation that counts starts of a new build, the old copy's wait for the new one's ticket,
 * what a second start does when a copy already runs, and the start-with-Windows shortcut.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.SelfUpdate;
using Lotr.Updater.Tests.Support;
using Xunit;
using V = Lotr.Updater.Core.SelfUpdate.SelfUpdateProbation.Verdict;

namespace Lotr.Updater.Tests
{
    public class SelfUpdateTests
    {
        /// <summary>
        /// Fake exe bytes are the version text followed by 200 padding characters, so builds differ
        /// only in their version part.
        /// </summary>
        private static byte[] Build(string v) => Encoding.UTF8.GetBytes("MZ fake updater " + v + new string('x', 200));

        private static string ServedExe(TestWorld w, string v) => Path.Combine(w.Data, "updater", "stable", v, UpdaterPaths.ExeName);

        // A server holding three stable builds of the updater; the service runs 1.0.0.
        private static async Task<TestWorld> World()
        {
            var w = new TestWorld();
            // The folder "v1.2" is served as version 1.2.0 and is the newest of the three, so it
            // is the build a check offers.
            foreach (var v in new[] { "0.9.0", "v1.2", "1.1.0" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ServedExe(w, v)));
                File.WriteAllBytes(ServedExe(w, v), Build(v));
            }
            return await w.StartServerAsync();
        }

        private static async Task<PendingSelfUpdate> Stage(UpdaterService svc)
            => await svc.SelfUpdate.DownloadAsync(await svc.SelfUpdate.CheckAsync("stable", null, CancellationToken.None), null, CancellationToken.None);

        [Fact]
        public async Task The_newest_build_is_offered_unless_skipped_and_is_downloaded_checked_and_staged()
        {
            using var w = await World();
            var su = w.Service().SelfUpdate;
            Assert.Null(await su.CheckAsync("beta", null, CancellationToken.None));      // no beta build: 404
            // Passing 1.2.0 as the skipped version yields no offer at all, rather than falling
            // back to 1.1.0.
            Assert.Null(await su.CheckAsync("stable", "1.2.0", CancellationToken.None)); // seen not to start here

            var pending = await Stage(w.Service());
            Assert.Equal("1.2.0", pending.Version);
            Assert.Equal(Build("v1.2"), File.ReadAllBytes(pending.ExePath));
            // su belongs to a service made before the staging, yet it sees the staged build, so
            // the staged build is visible to any service on the same home.
            Assert.Equal("1.2.0", su.Pending.Version);

            var cfg = w.Config();
            cfg.AppVersion = "1.2.0";
            // When the running version already equals the staged one, Pending reads as null and no
            // build is offered.
            Assert.Null(new UpdaterService(cfg, new UpdaterPaths(w.Home)).SelfUpdate.Pending);   // not newer than the running one
            Assert.Null(await new UpdaterService(cfg, new UpdaterPaths(w.Home)).SelfUpdate.CheckAsync("stable", null, CancellationToken.None));
        }

        [Theory]
        [InlineData(true)]   // the exe changed on the server after the document was signed
        [InlineData(false)]  // the document is signed by a key this updater does not trust
        public async Task A_build_that_does_not_check_against_a_trusted_signature_is_refused(bool tamper)
        {
            using var w = await World();
            var cfg = w.Config();
            if (!tamper)
            {
                using var other = RSA.Create(2048);
                cfg.TrustedKeysPem.Clear();
                cfg.TrustedKeysPem.Add(other.ExportSubjectPublicKeyInfoPem());
            }
            var svc = new UpdaterService(cfg, new UpdaterPaths(w.Home));
            // The offer is fetched before the exe is altered, so it still carries the hash of the
            // original build.
            var offer = await svc.SelfUpdate.CheckAsync("stable", null, CancellationToken.None);
            if (tamper)
            {
                var bytes = Build("v1.2");
                bytes[3] ^= 1;   // same size, so only the hash can tell
                File.WriteAllBytes(ServedExe(w, "v1.2"), bytes);
            }
            // The download refuses the build with SelfUpdateException and nothing is left staged.
            await Assert.ThrowsAsync<SelfUpdateException>(() => svc.SelfUpdate.DownloadAsync(offer, null, CancellationToken.None));
            Assert.Null(svc.SelfUpdate.Pending);
        }

        [Fact]
        public async Task The_installed_copy_swaps_the_staged_build_in_and_rolls_it_back()
        {
            using var w = await World();
            var svc = w.Service();
            var paths = svc.Paths;
            TestWorld.Write(paths.AppDir, UpdaterPaths.ExeName, "build 1.0.0");
            await Stage(svc);

            // Only the installed copy swaps; a copy run from elsewhere leaves the update waiting.
            Assert.False(SelfUpdateSwap.ApplyPending(paths, Path.Combine(w.Root, UpdaterPaths.ExeName), "1.0.0", svc.Log).Swapped);
            // Swapping puts the staged build at the installed path, keeps the old exe as
            // PreviousExe along with its version, and clears the pending record.
            var swap = SelfUpdateSwap.ApplyPending(paths, paths.InstalledExe, "1.0.0", svc.Log);
            Assert.True(swap.Swapped);
            Assert.Equal(paths.InstalledExe, swap.RelaunchExe);
            Assert.Equal(Build("v1.2"), File.ReadAllBytes(paths.InstalledExe));
            Assert.Equal("build 1.0.0", File.ReadAllText(paths.PreviousExe));
            Assert.Equal("1.0.0", SelfUpdateSwap.PreviousVersion(paths));
            Assert.Null(PendingSelfUpdate.Load(paths));
            Assert.False(SelfUpdateSwap.ApplyPending(paths, paths.InstalledExe, "1.2.0", svc.Log).Swapped);

            // Rollback brings back the previous exe and forgets its version, and a second rollback
            // finds nothing to restore.
            Assert.True(SelfUpdateSwap.Rollback(paths, svc.Log).Swapped);
            Assert.Equal("build 1.0.0", File.ReadAllText(paths.InstalledExe));
            Assert.Null(SelfUpdateSwap.PreviousVersion(paths));
            Assert.Single(Directory.GetFiles(paths.AppDir));   // the turned-back build is gone
            Assert.False(SelfUpdateSwap.Rollback(paths, svc.Log).Swapped);
        }

        [Fact]
        public async Task A_staged_build_not_newer_than_the_installed_copy_is_dropped_not_swapped()
        {
            using var w = await World();
            var svc = w.Service();
            TestWorld.Write(svc.Paths.AppDir, UpdaterPaths.ExeName, "build 1.3.0");
            await Stage(svc);
            // The staged 1.2.0 is not newer than the running 1.3.0, so it is discarded and the
            // installed exe is left alone.
            Assert.False(SelfUpdateSwap.ApplyPending(svc.Paths, svc.Paths.InstalledExe, "1.3.0", svc.Log).Swapped);
            Assert.Equal("build 1.3.0", File.ReadAllText(svc.Paths.InstalledExe));
            Assert.Null(PendingSelfUpdate.Load(svc.Paths));
        }

        [Fact]
        public void A_new_build_is_on_probation_for_its_starts_then_goes_back_when_a_previous_copy_is_kept()
        {
            using var w = new TestWorld();
            var paths = new UpdaterPaths(w.Home);
            // A start carries on both with no probation file and with a record for a version other
            // than the running one.
            Assert.Equal(V.CarryOn, SelfUpdateProbation.AtStart(SelfUpdateProbation.Load(paths), "1.2.0", true));
            new SelfUpdateProbation { Version = "1.2.0", PreviousVersion = "1.0.0", Starts = 0, SwappedAtUtc = DateTime.UtcNow.ToString("o") }.Save(paths);
            Assert.Equal(V.CarryOn, SelfUpdateProbation.AtStart(SelfUpdateProbation.Load(paths), "1.0.0", true));

            // As Program counts them: one start each, saved before the window opens.
            for (int i = 0; i < SelfUpdateProbation.MaxStarts; i++)
            {
                // Every start up to MaxStarts is on probation and adds one to Starts.
                var p = SelfUpdateProbation.Load(paths);
                Assert.Equal(V.OnProbation, SelfUpdateProbation.AtStart(p, "1.2.0", true));
                p.Starts++;
                p.Save(paths);
            }
            var spent = SelfUpdateProbation.Load(paths);
            // Once the starts are spent, the verdict is RollBack only when the last argument says
            // a previous copy is kept; without one the build carries on.
            Assert.Equal(V.RollBack, SelfUpdateProbation.AtStart(spent, "1.2.0", true));
            Assert.Equal(V.CarryOn, SelfUpdateProbation.AtStart(spent, "1.2.0", false));
            SelfUpdateProbation.Clear(paths);
            Assert.False(File.Exists(SelfUpdateProbation.FileOf(paths)));
        }

        [Theory]
        [InlineData(10, -1, true, 10)]    // the ticket goes while the child runs
        [InlineData(15, 5, true, 15)]     // the child handed over; its successor deleted the ticket in the grace
        [InlineData(-1, 5, false, 25)]    // exited and did not come back within the 20 s grace
        [InlineData(-1, -1, false, 90)]   // no window within the timeout
        public void The_old_copy_waits_for_the_ticket_to_go(int ticketGoneAt, int childExitAt, bool healthy, int returnsAt)
        {
            // t is a simulated clock in seconds. The first lambda says the ticket still exists,
            // the second says the child has exited, and each sleep adds its milliseconds to t.
            double t = 0;
            var ok = HealthWait.WaitHealthy(
                () => ticketGoneAt < 0 || t < ticketGoneAt,
                () => childExitAt >= 0 && t >= childExitAt,
                TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(20),
                () => TimeSpan.FromSeconds(t), ms => t += ms / 1000.0);
            Assert.Equal(healthy, ok);
            // In the third row the child exits at 5 s while the ticket stays, so the 20 s grace
            // runs out at 25 and the wait reports unhealthy. The 0.5 tolerance allows for the size
            // of the sleep steps.
            Assert.Equal(returnsAt, t, 0.5);
        }

        /// <summary>Answers as SingleInstance's first copy does (App.xaml.cs): Ack to show, Bye to exit unless busy.</summary>
        private sealed class RunningCopy : IInstanceChannel
        {
            /// <summary>
            /// Answers, Busy and ReleasesLock shape how the peer behaves, while AskedToExit and
            /// Left record what the policy did to it.
            /// </summary>
            public bool Answers = true, Busy, ReleasesLock = true, AskedToExit, Left;
            private PeerReply _reply;
            public void RequestShow() => _reply = Answers ? PeerReply.Ack : PeerReply.None;
            public void RequestExit()
            {
                AskedToExit = true;
                Left = Answers && !Busy;
                // A silent peer gives None, a busy one gives Ack and stays, and an idle one gives
                // Bye and leaves.
                _reply = !Answers ? PeerReply.None : Busy ? PeerReply.Ack : PeerReply.Bye;
            }
            /// <summary>
            /// Each reply is handed out once and then reset, so a stale Ack or Bye cannot answer a
            /// later request.
            /// </summary>
            public PeerReply WaitReply(TimeSpan timeout) { var r = _reply; _reply = PeerReply.None; return r; }
            /// <summary>
            /// Ownership passes only when the peer has left and has also let go of the lock.
            /// </summary>
            public bool WaitOwnership(TimeSpan timeout) => Left && ReleasesLock;
        }

        [Theory]
        [InlineData(false, true, false, true, SecondStartOutcome.ShowExisting)]
        [InlineData(true, true, false, true, SecondStartOutcome.TookOver)]
        [InlineData(true, true, true, true, SecondStartOutcome.ShowExisting)]   // busy: stays on screen
        [InlineData(true, true, false, false, SecondStartOutcome.NoAnswer)]     // said bye, kept the lock
        [InlineData(true, false, false, true, SecondStartOutcome.NoAnswer)]
        [InlineData(false, false, false, true, SecondStartOutcome.NoAnswer)]
        public void A_second_start_shows_the_running_copy_or_takes_over(bool takeOver, bool answers, bool busy, bool releases, SecondStartOutcome expected)
        {
            var copy = new RunningCopy { Answers = answers, Busy = busy, ReleasesLock = releases };
            // In the second row, takeOver asks the peer to exit, it answers Bye and releases the
            // lock, so the outcome is TookOver. The fourth row also says Bye but keeps the lock,
            // which ends as NoAnswer.
            Assert.Equal(expected, SecondStartPolicy.Run(copy, takeOver, SecondStartPolicy.AnswerTimeout, SecondStartPolicy.ExitTimeout));
            // The peer is asked to exit exactly when takeOver is true.
            Assert.Equal(takeOver, copy.AskedToExit);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("1.1.9", true)]
        [InlineData("1.2.0", false)]
        public void Only_an_older_or_unreadable_peer_is_taken_over(string peer, bool takeOver)
            => Assert.Equal(takeOver, SecondStartPolicy.ShouldTakeOver("1.2.0", peer));

        /// <summary>
        /// Records the last shortcut request, and Silent skips writing the file, like a writer that
        /// fails without throwing.
        /// </summary>
        private sealed class FakeWriter : IShortcutWriter
        {
            public bool Silent;
            public string Lnk, Target, Args;
            public void Create(string lnkPath, string targetExe, string arguments, string description)
            {
                (Lnk, Target, Args) = (lnkPath, targetExe, arguments);
                if (!Silent) File.WriteAllText(lnkPath, "lnk");
            }
        }

        [Fact]
        public void Start_with_Windows_is_one_minimized_shortcut_to_the_installed_exe()
        {
            using var w = new TestWorld();
            var folder = Path.Combine(w.Root, "startup");
            var exe = TestWorld.Write(w.Root, "app/" + UpdaterPaths.ExeName, "exe");
            var writer = new FakeWriter();
            var reg = new StartupRegistration(folder, exe, writer);
            Assert.False(reg.IsEnabled);
            // Enable writes one shortcut at ShortcutPath that points at the exe with the
            // --minimized argument.
            reg.Enable();
            Assert.True(reg.IsEnabled);
            Assert.Equal((reg.ShortcutPath, exe, "--minimized"), (writer.Lnk, writer.Target, writer.Args));
            reg.Disable();
            Assert.False(reg.IsEnabled);

            // The COM writer swallows its failures: a shortcut that did not appear is reported.
            Assert.Throws<InvalidOperationException>(() => new StartupRegistration(folder, exe, new FakeWriter { Silent = true }).Enable());
            // An exe path that does not exist is refused as well, even with a writer that would
            // create the shortcut.
            Assert.Throws<InvalidOperationException>(() => new StartupRegistration(folder, exe + ".missing", writer).Enable());
        }
    }
}
