/*
 * Checks what a release check plans for a given game folder: new folders, files copied from a
 * workshop folder, reuse of unchanged pieces, removals that spare the player's own files, rollback
 * offers for an older release, and blockers. It also shows that a tampered or unsigned manifest
 * ends the check with an error and no plan, leaving the game untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Planning;
using Lotr.Updater.Tests.Support;
using LotR.Releases.Install;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class ReleaseTests
    {
        [Fact]
        public async Task A_check_from_an_empty_game_plans_every_file_as_new_and_copies_what_the_workshop_has()
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.01.01-1", Releases.Two());
            await w.StartServerAsync();
            // The Workshop holds the event module (same id, item folder = module folder): its files are copied, not downloaded.
            var ws = Path.Combine(w.Root, "workshop");
            foreach (var f in Releases.Two().Where(f => f.Key.StartsWith("LotREvent/")))
            {
                var p = Path.Combine(ws, "3700001", f.Key.Substring("LotREvent/".Length));
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, f.Value);
            }
            var svc = w.Service();
            // LocateGame must run first so that Game exists before its WorkshopPath is set.
            svc.LocateGame();
            svc.Game.WorkshopPath = ws;

            var r = await svc.CheckAsync(null, CancellationToken.None);

            Assert.Null(r.Error);
            Assert.True(r.Signature.Valid);
            Assert.Equal(new[] { "LotRCore", "LotREvent" }, r.Plan.Modules.Select(m => m.Module.Folder));
            Assert.All(r.Plan.Modules, m => Assert.True(m.IsNewFolder));
            var files = r.Plan.Modules.SelectMany(m => m.Actions).ToList();
            Assert.Equal(5, files.Count);
            Assert.All(files, f => Assert.Equal(FileActionKind.Add, f.Kind));
            // The core files have no local copy and are downloaded, while every event file is
            // copied from the workshop folder instead.
            Assert.All(r.Plan.Modules[0].Actions, f => Assert.Equal(FileAction.Download, f.Source));
            Assert.All(r.Plan.Modules[1].Actions, f => Assert.True(f.Source == FileAction.CopyLocal && f.FromWorkshop));
            // The DLL's four pieces and the core SubModule.xml are downloaded; the Workshop gave the rest.
            Assert.Equal(5, r.Plan.Downloads.Count);
            // The bytes taken from the workshop equal the whole event module's size, since every
            // one of its files was found there.
            Assert.Equal(r.Plan.Modules[1].Module.TotalSize, r.Plan.WorkshopReusedBytes);
            // The check records the offered release as pending in the service state.
            Assert.Equal("2026.01.01-1", svc.State.PendingReleaseId);
            Assert.False(r.Plan.IsBlocked);
        }

        /// <summary>
        /// Passes every fetch through unchanged, except that the manifest's text gets one version
        /// string altered after download, so its bytes no longer match their signature.
        /// </summary>
        private sealed class Tamper : HttpFetch
        {
            public override async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
            {
                var b = await base.GetBytesAsync(url, ct);
                return url.EndsWith("manifest.json") ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("v1.0.0", "v1.0.1")) : b;
            }
        }

        [Theory]
        [InlineData("changed after signing", "does not match any trusted key")]
        [InlineData("production start", "No release key embedded")]
        public async Task A_release_that_fails_its_signature_gives_could_not_check_with_the_reason(string how, string reason)
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.01.01-1", Releases.Two());
            await w.StartServerAsync();
            var cfg = w.Config();
            // Turning Dev off stands for a production start, where the check reports that no
            // release key is embedded.
            if (how == "production start") cfg.Dev = false;
            var svc = new UpdaterService(cfg, new UpdaterPaths(w.Home), http: how == "changed after signing" ? new Tamper() : null);
            svc.ChooseGame(w.Game);

            var r = await svc.CheckAsync(null, CancellationToken.None);

            Assert.StartsWith("Could not check", r.Error);
            Assert.Contains(reason, r.ErrorDetail);
            // A failed check returns no plan and writes nothing into the modules folder.
            Assert.Null(r.Plan);
            Assert.Empty(Directory.GetFileSystemEntries(w.Modules));
        }

        [Fact]
        public async Task A_second_release_reuses_unchanged_pieces_removes_dropped_files_and_leaves_the_players_own()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            Releases.Publish(w, "2026.01.01-1", files);
            await w.StartServerAsync();
            // The release is copied in by hand and a file of the player's is added, giving a
            // folder the updater did not install.
            Releases.CopyToGame(w);
            TestWorld.Write(w.Modules, "LotREvent/mine.txt", "the player's own file");
            var svc = w.Service();
            // A folder that already matches the release counts as that release installed.
            Assert.False((await svc.CheckAsync(null, CancellationToken.None)).Plan.HasChanges);
            Assert.Equal("2026.01.01-1", svc.InstalledManifest.ReleaseId);

            files["LotRCore/bin/Core.dll"][2500] ^= 0xFF;         // the third of four pieces changes
            files.Remove("LotREvent/old.txt");
            files["LotREvent/new.txt"] = Releases.Text("new in the second release");
            Releases.Publish(w, "2026.01.02-1", files);
            var r = await svc.CheckAsync(null, CancellationToken.None);

            // Three reused pieces make 3 * 1024 bytes, so pieces are 1024 bytes and offset 2500
            // falls in the third piece (2048 to 3071). The DLL is therefore rebuilt from three
            // local pieces plus one downloaded.
            var dll = r.Plan.Modules[0].Actions.Single();
            Assert.Equal((FileActionKind.Replace, FileAction.Rebuild), (dll.Kind, dll.Source));
            // Item2 is non-null for a piece taken from the local file, so only the third piece is
            // fetched.
            Assert.Equal(new[] { true, true, false, true }, dll.Chunks.Select(c => c.Item2 != null));
            Assert.Equal(3, r.Plan.ReusedLocalChunks);
            Assert.Equal(3 * 1024, r.Plan.ReusedLocalBytes);
            Assert.Equal(2, r.Plan.Downloads.Count);    // the changed piece and new.txt
            var ev = r.Plan.Modules[1];
            Assert.Equal(new[] { "new.txt:Add", "old.txt:Remove" }, ev.Actions.Select(a => a.RelPath + ":" + a.Kind).OrderBy(s => s));
            // mine.txt is not part of the release, so it is neither removed nor counted; the two
            // unchanged files are release files left as they are.
            Assert.Equal(2, ev.UnchangedFiles);
            // The backup covers what is overwritten or deleted: the 4096-byte DLL plus the removed
            // old.txt.
            Assert.Equal(4096 + Releases.Two()["LotREvent/old.txt"].Length, r.Plan.BackupBytes);
        }

        [Fact]
        public async Task An_older_release_is_offered_not_planned_until_the_player_accepts_it()
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.01.10-2", Releases.Two());
            await w.StartServerAsync();
            Releases.CopyToGame(w);
            var svc = w.Service();
            await svc.CheckAsync(null, CancellationToken.None);
            var older = Releases.Two();
            older["LotRCore/bin/Core.dll"] = Releases.Noise(2000, 9);
            // This publish carries a release id older than the installed one, so the next check
            // offers a rollback instead of planning it.
            Releases.Publish(w, "2026.01.10-1", older);

            var offer = await svc.CheckAsync(null, CancellationToken.None);
            Assert.True(offer.RollbackOffered);
            Assert.Null(offer.Plan);
            Assert.Contains("older", offer.Error);

            svc.AcceptRollback(offer.Manifest.ReleaseId);
            // A new service on the same home sees the acceptance, so its check plans the older
            // release with no offer and no error.
            var r = await w.Service().CheckAsync(null, CancellationToken.None);
            Assert.False(r.RollbackOffered);
            Assert.Null(r.Error);
            Assert.True(r.Plan.HasChanges);
        }

        [Fact]
        public async Task A_running_game_and_a_folder_windows_wont_let_us_write_block_the_plan()
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.01.01-1", Releases.Two());
            await w.StartServerAsync();
            // FakeProbe reports a running game process and Writable is forced to false, which
            // gives two blockers at once.
            var svc = new UpdaterService(w.Config(), new UpdaterPaths(w.Home), processes: new FakeProbe { Running = { new RunningProcessInfo { Name = "Bannerlord", Pid = 42 } } });
            svc.LocateGame();
            svc.Game.Writable = false;

            var plan = (await svc.CheckAsync(null, CancellationToken.None)).Plan;

            Assert.True(plan.IsBlocked);
            var blockers = plan.Issues.Where(i => i.Severity == IssueSeverity.Blocker).Select(i => i.Text).ToList();
            Assert.Contains(blockers, t => t.Contains("Bannerlord is running"));
            Assert.Contains(blockers, t => t.Contains("does not let the updater write"));
            // Installed anyway (the game started after the check), the engine refuses and the player reads why.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => svc.InstallAsync(plan, null, CancellationToken.None));
            // PlayerErrors.ForInstall turns the engine's exception into the player message that
            // names the running process.
            Assert.Contains("Bannerlord is running (Bannerlord)", PlayerErrors.ForInstall(e).Message);
        }
    }
}
