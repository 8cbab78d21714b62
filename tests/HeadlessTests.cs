/*
 * Runs the headless runner end to end against a local test server and reads its key=value report.
 * The cases are a full agent run that installs and uploads a support log, a check-only run after
 * it, a later release whose replaced file lands in a named backup folder, and a run refused
 * because no release key is trusted. Exit code 0 goes with result OK and 1 with FAIL.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Headless;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Tests.Support;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class HeadlessTests
    {
        // The service as Program.RunHeadless builds it.
        private static UpdaterService Service(TestWorld w, UpdaterConfig cfg = null)
            => new UpdaterService(cfg ?? w.Config(), new UpdaterPaths(w.Home), null, null, null, new FakeProbe(), null, null, null, null);

        /// <summary>
        /// Captures the runner's output and keeps only lines holding '=', each split at its first
        /// '=' so a value may itself contain '='; a line such as "result=OK\r" becomes key result
        /// and value OK. A key printed twice would make ToDictionary throw, so each key must appear
        /// at most once per run.
        /// </summary>
        private static async Task<(int Code, Dictionary<string, string> Lines)> Run(UpdaterService svc, HeadlessOptions o)
        {
            var sw = new StringWriter();
            int code = await HeadlessRunner.RunAsync(svc, o, sw, CancellationToken.None);
            var lines = sw.ToString().Split('\n').Where(l => l.Contains('=')).Select(l => l.TrimEnd('\r').Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            return (code, lines);
        }

        [Fact]
        public async Task An_agent_run_checks_installs_and_uploads_the_support_log()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            Releases.Publish(w, "2026.02.01-1", files);
            await w.StartServerAsync();

            var (code, r) = await Run(Service(w), new HeadlessOptions { SendSupport = true, SelfUpdate = true });

            Assert.Equal(0, code);
            Assert.Equal(("none", "update", "ok", "2026.02.01-1", "OK"), (r["self_update"], r["check"], r["install"], r["installed"], r["result"]));
            foreach (var f in files) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(w.Modules, f.Key)));
            // The support_code value names the uploaded log file, found under the support folder
            // of the test world's data.
            Assert.True(File.Exists(Path.Combine(w.Data, "support", r["support_code"] + ".txt")));
            // Nothing was replaced, so no backup folder was made or named.
            Assert.False(r.ContainsKey("backup"));

            // A fresh service on the same home now finds the release in place, so the check
            // reports ok instead of update.
            var (again, r2) = await Run(Service(w), new HeadlessOptions { CheckOnly = true });
            Assert.Equal((0, "ok", "OK"), (again, r2["check"], r2["result"]));

            var oldDll = files["LotRCore/bin/Core.dll"];
            files["LotRCore/bin/Core.dll"] = Releases.Noise(4096, 3);
            Releases.Publish(w, "2026.02.02-1", files);
            // Only the DLL changes here, so this run replaces a file and must report a backup
            // folder that holds the old bytes.
            var (_, r3) = await Run(Service(w), new HeadlessOptions());
            Assert.Equal(oldDll, File.ReadAllBytes(Path.Combine(r3["backup"], "LotRCore", "bin", "Core.dll")));
        }

        [Fact]
        public async Task A_check_only_run_touches_nothing_and_a_refused_release_fails_the_run()
        {
            using var w = new TestWorld();
            Releases.Publish(w, "2026.02.01-1", Releases.Two());
            await w.StartServerAsync();

            var (code, r) = await Run(Service(w), new HeadlessOptions { CheckOnly = true });
            Assert.Equal((0, "update", "OK"), (code, r["check"], r["result"]));
            Assert.Empty(Directory.GetFileSystemEntries(w.Modules));

            var untrusted = w.Config();
            // With no trusted key the signature check cannot pass, so the run stops at the check
            // and never prints an install line.
            untrusted.TrustedKeysPem.Clear();
            var (failed, f) = await Run(Service(w, untrusted), new HeadlessOptions());
            Assert.Equal((1, "error", "FAIL"), (failed, f["check"], f["result"]));
            Assert.False(f.ContainsKey("install"));
        }
    }
}
