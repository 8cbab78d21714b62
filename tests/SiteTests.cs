/*
 * Checks the updater's site features against a dev server started per test: the server notice, the
 * news hub with its battle dates, a release's scan list and the support log upload. Each async
 * test writes JSON into the world's data folder with TestWorld.Write and reads it back through the
 * service. The schedule and link tests are pure and need no server.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.News;
using Lotr.Updater.Core.Schedule;
using Lotr.Updater.Tests.Support;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class SiteTests
    {
        [Fact]
        public async Task Notice_comes_with_its_end_and_none_or_an_ended_one_gives_null()
        {
            // Each test gets its own world, a dev server on a free loopback port over a fresh temp
            // folder, disposed and deleted when the using block ends.
            using var w = await new TestWorld().StartServerAsync();
            var svc = w.Service();
            // Before notice.json exists, the fetch gives null rather than an error.
            Assert.Null(await svc.FetchServerNoticeAsync(CancellationToken.None));

            var until = DateTime.UtcNow.AddMinutes(45);
            // Drops the sub-second ticks, since the JSON below holds whole seconds only; without
            // this the parsed UntilUtc would miss until by a fraction of a second.
            until = until.AddTicks(-(until.Ticks % TimeSpan.TicksPerSecond));
            TestWorld.Write(w.Data, "notice.json", "{\"title\":\"Battle in progress\",\"message\":\"Updates resume after the battle.\",\"untilUtc\":\""
                + until.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\",\"installUrl\":\"https://drive.google.com/x\"}");
            var n = await svc.FetchServerNoticeAsync(CancellationToken.None);
            Assert.Equal("Battle in progress", n.Title);
            Assert.Equal(until, n.UntilUtc);
            Assert.Equal(DateTimeKind.Utc, n.UntilUtc.Value.Kind);
            // UntilText shows the end in local time, so the check looks for the local HH:mm of
            // until.
            Assert.Contains(until.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), n.UntilText());
            Assert.Equal("https://drive.google.com/x", n.InstallUrl);

            TestWorld.Write(w.Data, "notice.json", "{\"title\":\"Battle in progress\",\"message\":\"m\",\"untilUtc\":\"2020-01-01T00:00:00Z\"}");
            // A notice whose end is already past counts as no notice.
            Assert.Null(await svc.FetchServerNoticeAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Site_news_is_matched_to_the_event_version_and_the_hub_brings_battle_dates()
        {
            using var w = await new TestWorld().StartServerAsync();
            var svc = w.Service();
            Assert.Null(await svc.FetchSiteHubAsync(CancellationToken.None));

            TestWorld.Write(w.Data, "site/hub.json", @"{
              ""news"": [
                { ""title"": ""Helm's Deep rework"", ""version"": ""v1.4.0"", ""body"": ""New walls."", ""date"": ""2026-03-01T10:00:00Z"" },
                { ""title"": ""Beta: Osgiliath"", ""version"": ""1.5.0-beta"", ""body"": ""Try it."", ""date"": ""2026-03-20T10:00:00Z"" },
                { ""title"": ""Rohan cavalry"", ""version"": ""1.3.0"", ""body"": ""Horses."", ""date"": ""2026-02-01T10:00:00Z"" },
                { ""title"": ""First muster"", ""version"": ""1.2.0"", ""body"": ""Hello."", ""date"": ""2026-01-01T10:00:00Z"" }
              ],
              ""musters"": [ { ""startUtc"": ""2026-04-04T20:30:00+02:00"", ""title"": ""Siege of Minas Tirith"" } ]
            }");
            var hub = await svc.FetchSiteHubAsync(CancellationToken.None);

            // The stored "v1.4.0" matches "1.4.0", so a leading v is ignored. This item of 1 March
            // anchors Previous below: the beta of 20 March is newer and drops out, leaving Rohan
            // cavalry as the one item a limit of 1 allows.
            var item = SiteNews.For(hub.News, "1.4.0");
            Assert.Equal("Helm's Deep rework", SiteNews.Heading(item));
            Assert.Equal("New walls.", SiteNews.Body(item));
            // "1.5.0" is not the beta's version, and nothing matches no version.
            Assert.Null(SiteNews.For(hub.News, "1.5.0"));
            Assert.Null(SiteNews.For(hub.News, null));
            // Only older items, newest first, at most the number asked.
            Assert.Equal(new[] { "Rohan cavalry" }, SiteNews.Previous(hub.News, item, 1).Select(e => e.Title));
            // A date written with an offset arrives as UTC.
            Assert.Equal(new DateTime(2026, 4, 4, 18, 30, 0), hub.Musters.Single().StartUtc);
            // 20:30 at +02:00 is 18:30 UTC; the Kind is checked apart because DateTime equality
            // compares ticks only.
            Assert.Equal(DateTimeKind.Utc, hub.Musters.Single().StartUtc.Kind);
        }

        [Fact]
        public async Task Scans_of_a_release_are_listed_and_a_release_without_any_gives_none()
        {
            using var w = await new TestWorld().StartServerAsync();
            TestWorld.Write(w.Data, "security/2026.03.28-1.json", @"{ ""scans"": [
                { ""kind"": ""VirusTotal"", ""verdict"": ""0/72 engines flagged it"", ""scannedAt"": ""2026-03-28T12:00:00Z"", ""url"": ""https://www.virustotal.com/gui/file/abc"" },
                { ""kind"": ""Windows Defender"", ""verdict"": ""clean"" } ] }");
            var svc = w.Service();

            // The release id names the file security/<id>.json; the list is copied so the scans
            // can be indexed.
            var scans = (await svc.FetchSecurityAsync("2026.03.28-1", CancellationToken.None)).ToList();
            Assert.Equal(new[] { "VirusTotal", "Windows Defender" }, scans.Select(s => s.Kind));
            // ScannedAt comes back as the string that was written, not as a parsed date.
            Assert.Equal("2026-03-28T12:00:00Z", scans[0].ScannedAt);
            Assert.Null(scans[1].Url);
            // A release with no scan file gives an empty list, not null.
            Assert.Empty(await svc.FetchSecurityAsync("2026.01.01-1", CancellationToken.None));
        }

        [Fact]
        public async Task Support_upload_stores_exactly_the_log_sent()
        {
            using var w = await new TestWorld().StartServerAsync();
            var svc = w.Service();
            // A warning holding a user profile path, so the check below can see that the support
            // log hides the user name.
            svc.Log.Warn(@"Could not write C:\Users\Frodo\AppData\x.tmp");
            var text = svc.BuildSupportLog();
            Assert.Contains(@"C:\Users\<user>\AppData\x.tmp", text);
            Assert.Contains("Updater: 1.0.0", text);

            var sent = await svc.SendSupportAsync(text, CancellationToken.None);

            // The server saves the upload as support/<code>.txt under the returned code, and its
            // text must equal what was sent.
            Assert.Equal(text, File.ReadAllText(Path.Combine(w.Data, "support", sent.Code + ".txt")));
        }

        [Theory]
        // No site dates: the regular battle, Saturday 20:30 Paris (19:30 UTC in winter).
        [InlineData("2026-01-14T12:00:00Z", null, "2026-01-17T19:30:00Z", "3 d 7 h")]
        [InlineData("2026-01-17T20:00:00Z", null, "2026-01-17T19:30:00Z", "now")]
        // Across the spring change (29 March 2026): still 20:30 in Paris, now 18:30 UTC.
        [InlineData("2026-03-29T00:00:00Z", null, "2026-04-04T18:30:00Z", "6 d 18 h")]
        // Site dates: the first not over (the 09:00 one ended at 12:00), then minutes only.
        [InlineData("2026-01-14T12:00:00Z", "2026-01-14T09:00:00Z;2026-01-14T15:12:00Z", "2026-01-14T15:12:00Z", "3 h 12 min")]
        [InlineData("2026-01-14T12:00:00Z", "2026-01-14T12:12:00Z", "2026-01-14T12:12:00Z", "12 min")]
        // Only past site dates: back to the regular battle.
        [InlineData("2026-01-14T12:00:00Z", "2025-12-01T20:00:00Z", "2026-01-17T19:30:00Z", "3 d 7 h")]
        public void Next_battle_and_countdown_at_fixed_instants(string now, string musters, string start, string countdown)
        {
            // A null musters stays null, the no-site-dates case; otherwise each
            // semicolon-separated instant becomes a Muster with only a start.
            var list = musters?.Split(';').Select(s => new Muster { StartUtc = Utc(s) }).ToList();
            Assert.Equal(Utc(start), EventSchedule.Next(Utc(now), list).StartUtc);
            // With days left the minutes are dropped: 14 January 12:00 to 17 January 19:30 is 3 d
            // 7 h 30 min, shown as 3 d 7 h.
            Assert.Equal(countdown, EventSchedule.Countdown(Utc(now), list));
        }

        [Theory]
        [InlineData("https://drive.google.com/file/d/1", "https://drive.google.com/file/d/1")]
        [InlineData("http://127.0.0.1:5080/files/mod.zip", "http://127.0.0.1:5080/files/mod.zip")]
        [InlineData("javascript:alert(1)", null)]
        [InlineData("http://evil.example/mod.zip", null)]
        [InlineData("https://drive.google.com@evil.example/", null)]
        [InlineData("drive.google.com/file", null)]
        [InlineData("", null)]
        public void SafeLink_opens_only_https_and_the_servers_own_links(string url, string expected)
        {
            // The base is the dev server's URL, so a plain http link under it passes while other
            // http hosts do not; an https link with user info before its host is refused too.
            Assert.Equal(expected, ServerNotice.SafeLink(url, "http://127.0.0.1:5080/"));
        }

        /// <summary>
        /// AdjustToUniversal makes the Z strings DateTimes of kind Utc.
        /// </summary>
        private static DateTime Utc(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
    }
}
