// Stand-in for the team's release server (stubs/): the updater's own releases, per channel.
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.SelfUpdate;
using LotR.Releases.Hashing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LotR.DevServer
{
    /// <summary>
    /// Serves the updater builds found at <c>&lt;data&gt;/updater/&lt;channel&gt;/&lt;version&gt;/LotRMPUpdater.exe</c>:
    /// the channel's newest build as a signed release document, and each build's exe.
    /// </summary>
    public static class UpdaterRoutes
    {
        private static readonly string[] Channels = { "stable", "beta" };

        /// <summary>Maps the updater release routes of <see cref="ServerEndpoints"/>.</summary>
        public static void MapUpdaterReleases(this WebApplication app, DevData data)
        {
            var layout = data.Layout;
            foreach (var channel in Channels)
            {
                var ch = channel;
                app.MapGet(DevData.Route(layout.UpdaterRelease(ch)), () =>
                {
                    var doc = Document(data, ch);
                    return doc == null ? Results.NotFound() : Results.Bytes(doc, "application/json");
                });
                app.MapGet(DevData.Route(layout.UpdaterReleaseSignature(ch)), () =>
                {
                    var doc = Document(data, ch);
                    return doc == null ? Results.NotFound() : Results.Text(data.Keys.Sign(doc), "text/plain");
                });
            }
            app.MapGet(DevData.Route(layout.UpdaterExe("{version}")), (string version) =>
            {
                // The updater asks by the version's x.y.z form; the folder may be named "v1.2".
                var exe = AppVersions.Compare(version, null) <= 0 ? null : Channels.Select(c => ChannelDir(data, c)).Where(Directory.Exists)
                    .SelectMany(Directory.GetDirectories).Where(d => AppVersions.Compare(Path.GetFileName(d), version) == 0)
                    .Select(d => Path.Combine(d, UpdaterPaths.ExeName)).FirstOrDefault(File.Exists);
                return exe == null ? Results.NotFound() : Results.File(exe, "application/octet-stream");
            });
        }

        private static string ChannelDir(DevData data, string channel) => Path.Combine(data.Dir, "updater", channel);

        private static string ExeOf(DevData data, string channel, string version)
            => Path.Combine(ChannelDir(data, channel), version, UpdaterPaths.ExeName);

        /// <summary>The release document of the channel's newest build, or null when it has none.</summary>
        private static byte[] Document(DevData data, string channel)
        {
            var dir = ChannelDir(data, channel);
            if (!Directory.Exists(dir)) return null;
            var newest = Directory.GetDirectories(dir)
                .Select(Path.GetFileName)
                // A folder that does not read as a version could not be ordered, so it is not served.
                .Where(v => AppVersions.Compare(v, null) > 0 && File.Exists(ExeOf(data, channel, v)))
                .OrderBy(v => v, Comparer<string>.Create(AppVersions.Compare))
                .LastOrDefault();
            if (newest == null) return null;
            var exe = ExeOf(data, channel, newest);
            var release = new UpdaterRelease
            {
                Version = newest,
                Sha256 = Sha256Util.OfFile(exe),
                Size = new FileInfo(exe).Length,
            };
            return Encoding.UTF8.GetBytes(release.ToJson());
        }
    }
}
