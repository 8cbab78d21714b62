using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LotR.DevServer;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Model;
using Microsoft.AspNetCore.Builder;

namespace Lotr.Updater.Tests.Support
{
    /// <summary>
    /// A temporary world for one test: a dev server on a free loopback port with its own data
    /// folder, an updater home and a fake game folder (bin\ and Modules\).
    /// </summary>
    public sealed class TestWorld : IDisposable
    {
        private WebApplication _app;

        public TestWorld()
        {
            Root = Path.Combine(Path.GetTempPath(), "lotr-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Game, "bin", "Win64_Shipping_Client"));
            Directory.CreateDirectory(Path.Combine(Game, "Modules"));
        }

        public string Root { get; }
        public string Data => Path.Combine(Root, "data");
        public string Home => Path.Combine(Root, "home");
        public string Game => Path.Combine(Root, "game");
        public string Modules => Path.Combine(Game, "Modules");
        public string BaseUrl { get; private set; }

        /// <summary>Starts the dev server over <see cref="Data"/>.</summary>
        public async Task<TestWorld> StartServerAsync()
        {
            _app = DevServerApp.Build(Data, 0);
            await _app.StartAsync();
            BaseUrl = _app.Urls.First().TrimEnd('/') + "/";
            return this;
        }

        /// <summary>The dev run's config, as Program builds it from --dev --server --game --trust.</summary>
        public UpdaterConfig Config()
        {
            var cfg = new UpdaterConfig { AppVersion = "1.0.0", Dev = true, BaseUrl = BaseUrl, FixedGamePath = Game, CurrentExe = Path.Combine(Root, "LotRMPUpdater.exe") };
            cfg.TrustedKeysPem.Add(File.ReadAllText(DevKeys.PublicKeyFile(Data)));
            return cfg;
        }

        /// <summary>A service as the window builds it (dev paths, no lock lookup).</summary>
        public UpdaterService Service() => new UpdaterService(Config(), new UpdaterPaths(Home));

        /// <summary>Writes a file under <paramref name="root"/>, creating its folders.</summary>
        public static string Write(string root, string rel, string text)
        {
            var p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        public void Dispose()
        {
            if (_app != null) _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
