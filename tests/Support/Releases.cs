using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core;
using Xunit;

namespace Lotr.Updater.Tests.Support
{
    /// <summary>Releases on the dev server and snapshots of the fake game, for the release, install and verify tests.</summary>
    public static class Releases
    {
        /// <summary>
        /// Replaces the stable release: files keyed "ModuleFolder/path", pieces of 1 KiB so files of a few
        /// KiB have several.
        /// </summary>
        public static void Publish(TestWorld w, string releaseId, IDictionary<string, byte[]> files)
        {
            var dir = Path.Combine(w.Data, "releases", "stable");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (var f in files)
            {
                var p = Path.Combine(dir, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, f.Value);
            }
            File.WriteAllText(Path.Combine(dir, "release.json"), "{\"releaseId\":\"" + releaseId + "\",\"pieceSize\":1024,\"notes\":{\"en\":\"Notes\"}}");
        }

        /// <summary>Two modules: a core one with a DLL of four pieces, and the event module.</summary>
        public static Dictionary<string, byte[]> Two() => new Dictionary<string, byte[]>
        {
            ["LotRCore/SubModule.xml"] = Text("<Module><Id value=\"LotRCore\"/></Module>"),
            ["LotRCore/bin/Core.dll"] = Noise(4096, 1),
            ["LotREvent/SubModule.xml"] = Text("<Module><Id value=\"LotREvent\"/></Module>"),
            ["LotREvent/ModuleData/items.xml"] = Noise(1500, 2),
            ["LotREvent/old.txt"] = Text("dropped in the next release"),
        };

        public static byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s);

        public static byte[] Noise(int n, int seed)
        {
            var b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>Every file and folder under <paramref name="root"/> with its bytes (folders as null).</summary>
        public static SortedDictionary<string, string> Snapshot(string root)
        {
            var s = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)) s[Path.GetRelativePath(root, d)] = null;
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) s[Path.GetRelativePath(root, f)] = Convert.ToBase64String(File.ReadAllBytes(f));
            return s;
        }

        /// <summary>Puts the published module folders into the game by hand, as a player who copied them would.</summary>
        public static void CopyToGame(TestWorld w)
        {
            var dir = Path.Combine(w.Data, "releases", "stable");
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "release.json"))
            {
                var to = Path.Combine(w.Modules, Path.GetRelativePath(dir, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        }

        /// <summary>Publishes <paramref name="files"/> as release 2026.01.01-1, starts the server and installs it; returns the service that did.</summary>
        public static async Task<UpdaterService> InstalledAsync(TestWorld w, IDictionary<string, byte[]> files)
        {
            Publish(w, "2026.01.01-1", files);
            await w.StartServerAsync();
            var svc = w.Service();
            await InstallLatest(svc);
            return svc;
        }

        /// <summary>Checks and installs what the server offers.</summary>
        public static async Task<CheckResult> InstallLatest(UpdaterService svc, IProgress<Lotr.Updater.Core.Install.EngineProgress> progress = null)
        {
            var r = await svc.CheckAsync(null, CancellationToken.None);
            Assert.Null(r.Error);
            await svc.InstallAsync(r.Plan, progress, CancellationToken.None);
            return r;
        }
    }

    /// <summary>Progress reported on the engine's own thread, so a test can act at an exact step.</summary>
    public sealed class Now<T> : IProgress<T>
    {
        private readonly Action<T> _a;
        public Now(Action<T> a) { _a = a; }
        public void Report(T value) => _a(value);
    }
}
