/*
 * Breaks an installed two-module release in several ways at once, then checks that verify reports
 * each kind of damage, clears the download mark and lists other folders declaring the same module
 * ids, and that installing its repair plan restores the published files while leaving the player's
 * own file in place.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Tests.Support;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class VerifyTests
    {
        [Fact]
        public async Task Verify_counts_each_damage_clears_the_internet_mark_finds_other_copies_and_its_repair_puts_the_files_right()
        {
            using var w = new TestWorld();
            var files = Releases.Two();
            var svc = await Releases.InstalledAsync(w, files);
            var dll = Path.Combine(w.Modules, "LotRCore", "bin", "Core.dll");
            var bytes = File.ReadAllBytes(dll);
            // Flips one byte inside the first 1 KiB piece of the four-piece DLL.
            bytes[100] ^= 0xFF;
            File.WriteAllBytes(dll, bytes);
            File.Delete(Path.Combine(w.Modules, "LotREvent", "old.txt"));
            TestWorld.Write(w.Modules, "LotREvent/notes-by-the-player.txt", "mine");
            // Windows keeps the mark in the NTFS stream "<file>:Zone.Identifier". Linux has no streams:
            // the same path is then a plain file, which stands in for it here.
            var mark = Path.Combine(w.Modules, "LotREvent", "ModuleData", "items.xml") + ":Zone.Identifier";
            File.WriteAllText(mark, "[ZoneTransfer]\r\nZoneId=3\r\n");
            TestWorld.Write(w.Modules, "LotREvent-copy/SubModule.xml", "<Module><Id value=\"LotREvent\"/></Module>");
            var workshop = Path.Combine(w.Root, "workshop");
            TestWorld.Write(workshop, "3700001/SubModule.xml", "<Module><Id value=\"LotRCore\"/></Module>");
            svc.Game.WorkshopPath = workshop;

            var report = await svc.VerifyAsync(null, CancellationToken.None);

            // Five published files are checked; the changed DLL and the deleted old.txt leave 3
            // ok, and the extra file is not counted.
            Assert.Equal((5, 3), (report.Checked, report.Ok));
            Assert.Equal(new[] { "LotREvent/old.txt" }, report.Missing);
            Assert.Equal(new[] { "LotRCore/bin/Core.dll" }, report.Modified);
            Assert.Equal(new[] { "LotREvent/notes-by-the-player.txt" }, report.Extra);
            Assert.False(report.Healthy);
            Assert.Equal(1, report.MarkOfTheWebCleared);
            Assert.False(File.Exists(mark));
            // The workshop folder name becomes the page URL, and the id comes from its
            // SubModule.xml.
            var ws = report.Duplicates.Single(d => d.IsWorkshop);
            Assert.Equal(("LotRCore", "steam://url/CommunityFilePage/3700001"), (ws.Id, ws.WorkshopPageUrl));
            Assert.EndsWith("LotREvent-copy", report.Duplicates.Single(d => !d.IsWorkshop).Path);

            var fixes = report.RepairPlan.Modules.SelectMany(m => m.Actions).OrderBy(a => a.RelPath).ToList();
            // Paths are relative to the module folder: the changed DLL is rebuilt and the deleted
            // file is downloaded again.
            Assert.Equal(new[] { "bin\\Core.dll:Replace:Rebuild", "old.txt:Add:Download" }, fixes.Select(a => a.RelPath + ":" + a.Kind + ":" + a.Source));
            // Only the first of the four pieces holds the flipped byte, so three pieces carry a
            // non-null second item.
            Assert.Equal(3, fixes[0].Chunks.Count(c => c.Item2 != null));
            await svc.InstallAsync(report.RepairPlan, null, CancellationToken.None);

            var after = await svc.VerifyAsync(null, CancellationToken.None);
            Assert.True(after.Healthy);
            Assert.Equal(5, after.Ok);
            Assert.Equal(files["LotRCore/bin/Core.dll"], File.ReadAllBytes(dll));
            // The repair leaves the player's extra file where it was.
            Assert.Equal(new[] { "LotREvent/notes-by-the-player.txt" }, after.Extra);
            Assert.False(after.RepairPlan.HasChanges);
        }
    }
}
