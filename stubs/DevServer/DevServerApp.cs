// Stand-in for the team's release server (stubs/): builds the local web app.
using System;
using System.IO;
using Lotr.Updater.Core.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace LotR.DevServer
{
    /// <summary>What every route needs: the data folder and the signing key.</summary>
    public sealed class DevData
    {
        /// <summary>The data folder the server serves from.</summary>
        public string Dir { get; set; }

        /// <summary>The signing key.</summary>
        public DevKeys Keys { get; set; }

        /// <summary>Core's URL layout; only its paths matter here, so the host is a stand-in.</summary>
        public ServerEndpoints Layout { get; } = new ServerEndpoints("http://127.0.0.1/");

        /// <summary>
        /// The route of one of <see cref="Layout"/>'s URLs, so the updater and the server cannot drift
        /// apart. A "{name}" given to the layout comes back as a route parameter.
        /// </summary>
        public static string Route(string url) => Uri.UnescapeDataString(new Uri(url).AbsolutePath);
    }

    /// <summary>The dev server as a web app, so tests can start it in-process on a free port.</summary>
    public static class DevServerApp
    {
        /// <summary>The app bound to 127.0.0.1:<paramref name="port"/> (0 = a free port, see <c>app.Urls</c> once started).</summary>
        public static WebApplication Build(string dataDir, int port)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var data = new DevData { Dir = Path.GetFullPath(dataDir), Keys = DevKeys.LoadOrCreate(dataDir) };
            // Each part of the server's work maps its own routes (ServerEndpoints gives the layout).
            app.MapUpdaterReleases(data);
            app.MapSite(data);
            app.MapReleases(data);
            return app;
        }
    }
}
