/*
 * Drives whole installs through UpdaterService against a local test server and checks the game's
 * module folder after each one. The cases are waiting for a download slot, cancelling
 * mid-download, a failure during the swap, a crash mid-swap repaired by the next service, removing
 * the release's modules, and a timed pre-download that fills only the cache. Folder snapshots
 * taken before a step are compared after it, so any leftover, missing or changed file fails the
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Schedule;
using Lotr.Updater.Tests.Support;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class InstallTests
    {
        [Fact]
        public async Task An_install_waits_for_a_download_slot_puts_every_file_in_place_and_then_checks_as_up_to_date()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            Releases.Publish(w, "2026.01.01-1", files);
            await w.StartServerAsync();
            // Writing "0" here leaves the server with no free slot, so the updater has to enter
            // the Queue phase before any piece arrives.
            var slots = Path.Combine(w.Data, "piece-slots.txt");
            File.WriteAllText(slots, "0");
            var phases = new ConcurrentQueue<EnginePhase>();
            int freed = 0;
            // Interlocked.Exchange lets only the first Queue report write the file, even if Queue
            // is reported more than once or from several threads.
            var progress = new Now<EngineProgress>(e =>
            {
                phases.Enqueue(e.Phase);
                // The server frees its slots once the updater is seen waiting.
                if (e.Phase == EnginePhase.Queue && Interlocked.Exchange(ref freed, 1) == 0) File.WriteAllText(slots, "8");
            });

            await Releases.InstallLatest(w.Service(), progress);

            Assert.Contains(EnginePhase.Queue, phases);
            Assert.Equal(EnginePhase.Done, phases.Last());
            foreach (var f in files) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(w.Modules, f.Key)));
            // No staging folder may be left anywhere under the modules once the install ends.
            Assert.Empty(Directory.GetDirectories(w.Modules, ".lotr-staging", SearchOption.AllDirectories));
            // A new service instance must read the installed state back from disk: it plans no
            // changes and records the release id.
            var next = w.Service();
            Assert.False((await next.CheckAsync(null, CancellationToken.None)).Plan.HasChanges);
            Assert.Equal("2026.01.01-1", next.InstalledManifest.ReleaseId);
        }

        [Fact]
        public async Task A_cancel_during_the_download_leaves_the_game_folder_as_it_was_and_the_next_try_continues()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            await Releases.InstalledAsync(w, files);
            var before = Releases.Snapshot(w.Modules);
            files["LotREvent/big.bin"] = Releases.Noise(12 * 1024, 5);
            files["LotRCore/bin/Core.dll"] = Releases.Noise(4096, 6);
            Releases.Publish(w, "2026.01.02-1", files);
            var svc = w.Service();
            // The plan is built while the old release is still in place, so it holds pieces for
            // both changed files.
            var plan = (await svc.CheckAsync(null, CancellationToken.None)).Plan;

            using var cts = new CancellationTokenSource();
            // Cancels on the first download report with Done above zero, so at least one piece has
            // arrived before the token fires.
            var cancelAfterFirstPiece = new Now<EngineProgress>(e => { if (e.Phase == EnginePhase.Downloading && e.Done > 0) cts.Cancel(); });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => svc.InstallAsync(plan, cancelAfterFirstPiece, cts.Token));

            // The game folder matches the snapshot byte for byte, so nothing was swapped in before
            // the cancel.
            Assert.Equal(before, Releases.Snapshot(w.Modules));
            var retry = (await svc.CheckAsync(null, CancellationToken.None)).Plan;
            // Pieces fetched before the cancel are kept, so the retry's plan needs fewer downloads
            // than the first.
            Assert.True(retry.Downloads.Count < plan.Downloads.Count);
            await svc.InstallAsync(retry, null, CancellationToken.None);
            Assert.Equal(files["LotREvent/big.bin"], File.ReadAllBytes(Path.Combine(w.Modules, "LotREvent", "big.bin")));
        }

        [Fact]
        public async Task A_failure_while_files_are_put_in_place_restores_the_old_files()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            var svc = await Releases.InstalledAsync(w, files);
            files["LotRCore/bin/Core.dll"] = Releases.Noise(4096, 7);
            files.Remove("LotREvent/old.txt");
            files["LotREvent/zz/new.txt"] = Releases.Text("new");
            Releases.Publish(w, "2026.01.02-1", files);
            var plan = (await svc.CheckAsync(null, CancellationToken.None)).Plan;
            // After the check, a folder appears where the last new file must go: the swap fails there,
            // after the DLL was already replaced and old.txt removed.
            Directory.CreateDirectory(Path.Combine(w.Modules, "LotREvent", "zz", "new.txt"));
            // The snapshot is taken after the blocking folder is made, so the restored state
            // includes that folder.
            var before = Releases.Snapshot(w.Modules);

            // The failure surfaces as an IOException, and both the DLL replacement and the old.txt
            // removal already done must be undone.
            await Assert.ThrowsAnyAsync<IOException>(() => svc.InstallAsync(plan, null, CancellationToken.None));

            Assert.Equal(before, Releases.Snapshot(w.Modules));
            Assert.Equal("2026.01.01-1", svc.InstalledManifest.ReleaseId);
        }

        [Fact]
        public async Task An_install_cut_short_mid_swap_is_rolled_back_when_the_service_next_starts()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            var svc = await Releases.InstalledAsync(w, files);
            files["LotRCore/bin/Core.dll"] = Releases.Noise(4096, 8);
            files["LotREvent/ModuleData/items.xml"] = Releases.Noise(900, 9);
            Releases.Publish(w, "2026.01.02-1", files);
            var plan = (await svc.CheckAsync(null, CancellationToken.None)).Plan;
            var before = Releases.Snapshot(w.Modules);

            // The first start freezes after its first file is swapped, as a crash or a power cut would leave it.
            var frozen = new ManualResetEventSlim();
            var thaw = new ManualResetEventSlim();
            // Task.Run keeps the blocking callback off the test thread. The first Swapping report
            // parks this install until thaw is set and then fails it with an IOException.
            var first = Task.Run(() => svc.InstallAsync(plan, new Now<EngineProgress>(e =>
            {
                if (e.Phase != EnginePhase.Swapping) return;
                frozen.Set();
                thaw.Wait();
                throw new IOException("power cut");
            }), CancellationToken.None));
            // Waits up to 30 seconds for the freeze, then confirms that at least one file was
            // already swapped.
            Assert.True(frozen.Wait(TimeSpan.FromSeconds(30)));
            Assert.NotEqual(before, Releases.Snapshot(w.Modules));

            // A new service on the same home, as after a restart, has put the old files back by
            // the time its check returns, and the plan still has changes to install.
            var r = await w.Service().CheckAsync(null, CancellationToken.None);

            Assert.Equal(before, Releases.Snapshot(w.Modules));
            Assert.True(r.Plan.HasChanges);
            // The frozen start, woken up, must not undo a second time over the restored files.
            thaw.Set();
            // The woken install fails with the callback's exception, and the folder must still
            // equal the snapshot.
            await Assert.ThrowsAsync<IOException>(() => first);
            Assert.Equal(before, Releases.Snapshot(w.Modules));
        }

        [Fact]
        public async Task RemoveModules_deletes_exactly_the_releases_folders()
        {
            using var w = new TestWorld();
            var svc = await Releases.InstalledAsync(w, Releases.Two());
            TestWorld.Write(w.Modules, "OtherMod/SubModule.xml", "<Module/>");

            // Only module folders named in the installed manifest are deleted, so OtherMod, added
            // by hand, survives.
            svc.Engine.RemoveModules(svc.InstalledManifest, svc.Game.ModulesPath);

            Assert.Equal(new[] { "OtherMod" }, Directory.GetDirectories(w.Modules).Select(Path.GetFileName));
        }

        [Fact]
        public async Task Pre_download_waits_its_random_delay_fills_only_the_cache_and_the_install_needs_no_server_piece()
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.01.01-1", Releases.Two());
            await w.StartServerAsync();
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // A fixed clock and a seeded Random make the pre-download due time repeatable, and the
            // lambda lets the test move time by assigning now.
            var svc = new UpdaterService(w.Config(), new UpdaterPaths(w.Home), utcNow: () => now, random: new Random(7));
            var r = await svc.CheckAsync(null, CancellationToken.None);
            var due = PreDownloadPolicy.DueUtc(svc.State).Value;
            // The due time lies strictly after the check and no later than MaxDelay past it.
            Assert.InRange(due, now.AddTicks(1), now + PreDownloadPolicy.MaxDelay);

            // Before the due time nothing is fetched and the cache folder is not even created.
            Assert.False(await svc.PreDownloadIfDueAsync(r, null, CancellationToken.None));
            Assert.False(Directory.Exists(svc.Paths.CacheDir));
            now = due;
            Assert.True(await svc.PreDownloadIfDueAsync(r, null, CancellationToken.None));

            Assert.Empty(Directory.GetFileSystemEntries(w.Modules));
            var ready = await svc.CheckAsync(null, CancellationToken.None);
            Assert.Equal(0, ready.Plan.DownloadBytes);
            // With no download slot free, any piece request to the server would wait, so the 20
            // second limit fails the test unless the install takes every piece from the cache.
            File.WriteAllText(Path.Combine(w.Data, "piece-slots.txt"), "0");
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await svc.InstallAsync(ready.Plan, null, limit.Token);
            Assert.Equal("2026.01.01-1", svc.InstalledManifest.ReleaseId);
        }
    }
}
