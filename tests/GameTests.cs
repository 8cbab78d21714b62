/*
 * Tests for finding the game and for editing the launcher's mod list. The game tests build fake
 * installs, each with a Version.xml and a Modules folder, inside a TestWorld. They hand each
 * store's search roots to a GameLocator and check what LocateGame and ChooseGame report and keep
 * as the current game. The launcher tests run LauncherSelection on a written LauncherData.xml,
 * using a FakeProbe that lists running processes and, in the first test, a fixed clock. They tick
 * modules, check the rewritten multiplayer list and undo.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LotR.GameDetection;
using LotR.Releases.Model;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Tests.Support;
using Newtonsoft.Json;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class GameTests
    {
        /// <summary>
        /// The two entries hold different values, and the tests expect GameVersion to report the
        /// Singleplayer one.
        /// </summary>
        private const string VersionXml = "<Version>\n  <Singleplayer Value=\"v1.2.9.12345\" />\n  <Multiplayer Value=\"v1.2.9.1\" />\n</Version>";

        /// <summary>
        /// Each test builds its own GameSearchRoots, so the locator gets only the folders that test
        /// adds.
        /// </summary>
        private static UpdaterService Service(TestWorld w, GameSearchRoots roots) =>
            new UpdaterService(new UpdaterConfig(), new UpdaterPaths(w.Home), games: new GameLocator(roots));

        // A game folder at root/rel with bin/<bin>/Version.xml and Modules.
        private static string MakeGame(string root, string rel, string bin = "Win64_Shipping_Client")
        {
            var game = Path.Combine(root, rel);
            TestWorld.Write(game, Path.Combine("bin", bin, "Version.xml"), VersionXml);
            // The empty Modules folder matters: the "half" row in the ChooseGame test shows that a
            // folder without one is refused.
            Directory.CreateDirectory(Path.Combine(game, "Modules"));
            return game;
        }

        [Theory]
        [InlineData(GameStore.Steam, "Steam", "Win64_Shipping_Client")]
        [InlineData(GameStore.Epic, "Epic Games", "Win64_Shipping_Client")]
        [InlineData(GameStore.Xbox, "Xbox app", "Gaming.Desktop.x64_Shipping_Client")]
        public void LocateGame_finds_the_install_each_store_names(GameStore store, string label, string bin)
        {
            using var w = new TestWorld();
            var roots = new GameSearchRoots();
            string game, workshop = null;
            if (store == GameStore.Steam)
            {
                // The Steam install has no Bannerlord; its libraryfolders.vdf names a second library that does.
                var steam = Path.Combine(w.Root, "Steam");
                var lib2 = Path.Combine(w.Root, "Games", "SteamLibrary");
                // The vdf is written by hand in Steam's nested key/value form. Library "0" is the
                // Steam folder itself with no apps, and library "1" lists an apps entry whose
                // number also names the workshop folder below.
                TestWorld.Write(steam, "steamapps/libraryfolders.vdf",
                    "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib2 +
                    "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"261550\"\t\t\"123\"\n\t\t}\n\t}\n}\n");
                game = MakeGame(lib2, "steamapps/common/Mount & Blade II Bannerlord");
                workshop = Directory.CreateDirectory(Path.Combine(lib2, "steamapps", "workshop", "content", "261550")).FullName;
                roots.SteamFolders.Add(steam);
            }
            else if (store == GameStore.Epic)
            {
                game = MakeGame(w.Root, "Epic Games/MountAndBlade2");
                // The first manifest belongs to another app and points at w.Game. It must be
                // ignored, so that only B1, whose entry names Bannerlord, is found.
                TestWorld.Write(w.Root, "Manifests/other.item", JsonConvert.SerializeObject(new { AppName = "Fortnite", InstallLocation = w.Game }));
                TestWorld.Write(w.Root, "Manifests/B1.item", JsonConvert.SerializeObject(new { AppName = "Chickadee", DisplayName = "Mount & Blade II: Bannerlord", InstallLocation = game }));
                roots.EpicManifestFolders.Add(Path.Combine(w.Root, "Manifests"));
            }
            else
            {
                // The Xbox layout nests the game under Content and uses another bin folder name,
                // which BinFolderName must report.
                game = MakeGame(w.Root, "XboxGames/Mount & Blade II- Bannerlord/Content", bin);
                roots.XboxFolders.Add(Path.Combine(w.Root, "XboxGames"));
            }
            var svc = Service(w, roots);

            var search = svc.LocateGame();

            // Exactly one install must be found, and the service must keep that same instance as
            // its current game.
            var g = Assert.Single(search.Found);
            Assert.Same(g, svc.Game);
            Assert.Equal(Path.GetFullPath(game), g.Root);
            Assert.Equal(store, g.Store);
            Assert.Equal(label, g.StoreLabel);
            Assert.Equal(bin, g.BinFolderName);
            Assert.Equal("v1.2.9.12345", g.GameVersion);
            Assert.True(g.Writable);
            Assert.Equal(workshop, g.WorkshopPath);
            // ModulesPath must point at the empty folder that MakeGame created.
            Assert.Empty(Directory.GetFileSystemEntries(g.ModulesPath));
        }

        [Fact]
        public void LocateGame_with_nothing_found_says_where_it_looked()
        {
            using var w = new TestWorld();
            var steam = Directory.CreateDirectory(Path.Combine(w.Root, "Steam")).FullName;
            var roots = new GameSearchRoots();
            roots.SteamFolders.Add(steam);
            // An Xbox root that does not exist must not break the search, and the message must
            // still list the Steam library that was searched.
            roots.XboxFolders.Add(Path.Combine(w.Root, "no-such-XboxGames"));
            var svc = Service(w, roots);

            var search = svc.LocateGame();

            Assert.Empty(search.Found);
            Assert.Null(svc.Game);
            Assert.StartsWith("Bannerlord was not found.", search.Message);
            Assert.Contains("Steam library " + steam, search.Message);
        }

        /// <summary>
        /// Picking the game root or its bin folder both resolve to the root. A folder under
        /// steamapps/common is reported as a Steam install. A folder without Modules, or one that
        /// does not exist, fails with a reason.
        /// </summary>
        [Theory]
        [InlineData("game", "game", GameStore.None, null)]
        [InlineData("game/bin/Win64_Shipping_Client", "game", GameStore.None, null)]
        [InlineData("lib/steamapps/common/Bannerlord", "lib/steamapps/common/Bannerlord", GameStore.Steam, null)]
        [InlineData("half", null, GameStore.None, "it has no Modules folder")]
        [InlineData("nowhere", null, GameStore.None, "was not found")]
        public void ChooseGame_takes_the_game_folder_and_says_why_another_is_not(string pick, string expectedRoot, GameStore store, string reason)
        {
            using var w = new TestWorld();
            MakeGame(w.Root, "lib/steamapps/common/Bannerlord");
            // "half" has a bin folder but no Modules, which gives the "no Modules folder" reason.
            Directory.CreateDirectory(Path.Combine(w.Root, "half", "bin"));
            var svc = Service(w, new GameSearchRoots());
            // A first successful choice sets a current game, so the failing rows can check that it
            // stays in use.
            var earlier = svc.ChooseGame(w.Game).Found[0];

            var search = svc.ChooseGame(Path.Combine(w.Root, pick));

            if (expectedRoot == null)
            {
                Assert.Empty(search.Found);
                Assert.Contains(reason, search.Message);
                Assert.Same(earlier, svc.Game); // a failed choice keeps the game in use
                return;
            }
            var g = Assert.Single(search.Found);
            Assert.Same(g, svc.Game);
            Assert.Equal(Path.Combine(w.Root, expectedRoot), g.Root);
            Assert.Equal(store, g.Store);
            // The next start finds the picked folder, which no store knows of.
            Assert.Equal(g.Root, Service(w, new GameSearchRoots()).LocateGame().Found[0].Root);
        }

        /// <summary>
        /// Each entry uses CRLF and fixed indentation, so the byte comparisons below catch any
        /// change to the file's layout.
        /// </summary>
        private static string Entry(string id, bool on) =>
            "      <UserModData>\r\n        <Id>" + id + "</Id>\r\n        <IsSelected>" + (on ? "true" : "false") + "</IsSelected>\r\n      </UserModData>\r\n";

        /// <summary>
        /// The single-player list also names our core module and must come out untouched. The
        /// multiplayer list starts with our event module and holds another LotR-named entry after
        /// the base modules.
        /// </summary>
        private static readonly string LauncherData =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<UserData xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n" +
            "  <SingleplayerData>\r\n    <ModDatas>\r\n" + Entry("Native", true) + Entry("LotRMPCore", false) + "    </ModDatas>\r\n  </SingleplayerData>\r\n" +
            "  <MultiplayerData>\r\n    <ModDatas>\r\n" + Entry("LotRMPEvent", true) + Entry("Native", true) + Entry("Multiplayer", true) + Entry("LotROldBeta", true) +
            "    </ModDatas>\r\n  </MultiplayerData>\r\n</UserData>";

        /// <summary>
        /// ModulesFor is expected to return core before event, not in manifest order, and to leave
        /// out the admin-client module.
        /// </summary>
        private static readonly ReleaseManifest Release = new ReleaseManifest
        {
            Modules =
            {
                new ManifestModule { Id = "LotRMPEvent", Role = "event", Version = "v1.4.0" },
                new ManifestModule { Id = "LotRMPCore", Role = "core", Version = "v1.4.0" },
                new ManifestModule { Id = "LotRMPAdmin", Role = "admin-client" },
            },
        };


        /// <summary>
        /// Cuts from the opening tag up to, but not including, the closing tag, so that one section
        /// of two documents can be compared as text.
        /// </summary>
        private static string Section(string xml, string name) =>
            xml.Substring(xml.IndexOf("<" + name + ">"), xml.IndexOf("</" + name + ">") - xml.IndexOf("<" + name + ">"));

        [Fact]
        public void Tick_orders_our_modules_in_the_multiplayer_list_and_undo_restores_the_bytes()
        {
            using var w = new TestWorld();
            var file = TestWorld.Write(w.Root, "Configs/LauncherData.xml", LauncherData);
            var before = File.ReadAllBytes(file);
            // The clock is fixed so that the backup file's name, which carries the time, can be
            // predicted.
            var sel = new LauncherSelection(file, new FakeProbe(), () => new DateTime(2026, 5, 1, 12, 0, 0));
            var mods = LauncherSelection.ModulesFor(Release);
            Assert.Empty(LauncherSelection.ModulesFor(null));
            Assert.Equal(new[] { "LotRMPCore", "LotRMPEvent" }, mods.Select(m => m.Id));
            Assert.Equal(LauncherSelectionOutcome.NotTicked, sel.Inspect(mods).Outcome);

            var r = sel.Apply(mods);

            Assert.Equal(LauncherSelectionOutcome.Changed, r.Outcome);
            Assert.True(r.Ok);
            Assert.Equal(new[] { "LotROldBeta" }, r.OtherLotREntries);
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(w.Root, "Configs", "LauncherData.before-LotR-2026-05-01_12-00-00.xml")));
            var text = File.ReadAllText(file);
            Assert.Equal(Section(LauncherData, "SingleplayerData"), Section(text, "SingleplayerData"));
            var mp = XDocument.Parse(text).Root.Element("MultiplayerData").Element("ModDatas").Elements().ToList();
            // The base modules stay first, then come core and event in that order, then the other
            // LotR entry. That entry is reported in OtherLotREntries, not removed.
            Assert.Equal(new[] { "Native", "Multiplayer", "LotRMPCore", "LotRMPEvent", "LotROldBeta" }, mp.Select(e => (string)e.Element("Id")));
            Assert.All(mp, e => Assert.Equal("true", (string)e.Element("IsSelected")));
            // Added entries get a LastKnownVersion from the manifest and keep the file's
            // indentation and CRLF line ends.
            Assert.Contains("      <UserModData>\r\n        <Id>LotRMPCore</Id>\r\n        <LastKnownVersion>v1.4.0</LastKnownVersion>\r\n", text);

            Assert.Equal(LauncherSelectionOutcome.AlreadyTicked, sel.Inspect(mods).Outcome);
            // A second Apply finds nothing to change and so hands back no undo token.
            var again = sel.Apply(mods);
            Assert.Equal(LauncherSelectionOutcome.AlreadyTicked, again.Outcome);
            Assert.Null(again.Undo);

            var back = sel.Undo(r.Undo);
            Assert.Equal((LauncherSelectionOutcome.Changed, false), (back.Outcome, back.Ok)); // unticked again: not shown as ticked
            // Undo puts back the original bytes exactly, layout and line ends included.
            Assert.Equal(before, File.ReadAllBytes(file));
        }

        [Fact]
        public void Nothing_is_written_while_the_game_runs_nor_undone_over_a_newer_list()
        {
            using var w = new TestWorld();
            var file = TestWorld.Write(w.Root, "Configs/LauncherData.xml", LauncherData);
            var probe = new FakeProbe();
            // A running Bannerlord blocks any write, and the launcher process below blocks the
            // undo in the same way.
            probe.Running.Add(new RunningProcessInfo { Name = "Bannerlord", Pid = 42 });
            var sel = new LauncherSelection(file, probe);
            var mods = LauncherSelection.ModulesFor(Release);

            var refused = sel.Apply(mods);
            Assert.Equal(LauncherSelectionOutcome.GameRunning, refused.Outcome);
            Assert.False(refused.Ok);
            Assert.Contains("Bannerlord", refused.Message);
            Assert.Equal(LauncherData, File.ReadAllText(file));
            // A refused write makes no backup either, so the folder still holds only the launcher
            // file.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));

            probe.Running.Clear();
            var ticked = sel.Apply(mods);
            var tickedBytes = File.ReadAllBytes(file);
            probe.Running.Add(new RunningProcessInfo { Name = "TaleWorlds.MountAndBlade.Launcher", Pid = 7 });
            // Undo is refused while the launcher runs, and the ticked file stays byte for byte.
            Assert.Equal(LauncherSelectionOutcome.GameRunning, sel.Undo(ticked.Undo).Outcome);
            Assert.Equal(tickedBytes, File.ReadAllBytes(file));

            // The launcher rewrote its list after the tick: Undo leaves that list alone.
            probe.Running.Clear();
            File.AppendAllText(file, "\r\n");
            // Undo notices that the file no longer matches what Apply wrote, and it reports this
            // instead of restoring.
            Assert.Equal(LauncherSelectionOutcome.ChangedSince, sel.Undo(ticked.Undo).Outcome);
            Assert.EndsWith("</UserData>\r\n", File.ReadAllText(file));
        }
    }
}
