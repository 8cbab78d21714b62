// Stand-in for the team's release server (stubs/): the notice, the site hub, the security scans and
// support uploads, served from the data folder.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Lotr.Updater.Core.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LotR.DevServer
{
    /// <summary>
    /// The server's site routes. Data folder layout: <c>notice.json</c> (absent = no notice, 404),
    /// <c>site/hub.json</c>, <c>security/&lt;releaseId&gt;.json</c>, and <c>support/&lt;code&gt;.txt</c>
    /// for each upload received.
    /// </summary>
    public static class SiteRoutes
    {
        /// <summary>How long a support code stays valid.</summary>
        public static readonly TimeSpan SupportLifetime = TimeSpan.FromDays(7);

        // Letters and digits that cannot be mistaken for one another when read out.
        private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

        private static readonly object SupportGate = new object();

        /// <summary>Maps the routes at the paths <see cref="ServerEndpoints"/> gives.</summary>
        public static void MapSite(this WebApplication app, DevData data)
        {
            var ep = data.Layout;
            app.MapGet(DevData.Route(ep.Notice), () => JsonFile(Path.Combine(data.Dir, "notice.json")));
            app.MapGet(DevData.Route(ep.SiteHub), () => JsonFile(Path.Combine(data.Dir, "site", "hub.json")));
            app.MapGet(DevData.Route(ep.Security("{releaseId}")), (string releaseId) => JsonFile(Path.Combine(data.Dir, "security", releaseId + ".json")));
            app.MapPost(DevData.Route(ep.Support), (HttpRequest req) => ReceiveSupport(req, data));
        }

        private static IResult JsonFile(string path)
            => File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json", Encoding.UTF8) : Results.NotFound();

        private static async Task<IResult> ReceiveSupport(HttpRequest req, DevData data)
        {
            string text;
            using (var r = new StreamReader(req.Body, Encoding.UTF8))
                text = await r.ReadToEndAsync();
            var dir = Path.Combine(data.Dir, "support");
            var now = DateTime.UtcNow;
            string code;
            lock (SupportGate)
            {
                Directory.CreateDirectory(dir);
                // Each upload gets a code never handed out while its file is kept.
                do code = NewCode(); while (File.Exists(Path.Combine(dir, code + ".txt")));
                File.WriteAllText(Path.Combine(dir, code + ".txt"), text, new UTF8Encoding(false));
            }
            return Results.Json(new { code, expiresAt = (now + SupportLifetime).ToString("o", CultureInfo.InvariantCulture) });
        }

        private static string NewCode()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i == 4) sb.Append('-');
                sb.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
            }
            return sb.ToString();
        }
    }
}
