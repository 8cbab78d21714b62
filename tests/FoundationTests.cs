/*
 * Tests for the updater's core helpers: version ordering, the .NET Framework gate, the render mode
 * choice, log masking and pruning, recovery from a broken state file, the home folder override and
 * how errors are classified for the player. Most of them call static helpers directly. The log and
 * state tests work inside a TestWorld that is disposed at the end of each test.
 */
using System;
using System.IO;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.SelfUpdate;
using Lotr.Updater.Tests.Support;
using Xunit;

namespace Lotr.Updater.Tests
{
    public class FoundationTests
    {
        [Theory]
        [InlineData("1.10.0", "1.9.9", 1)]
        [InlineData("v1.2", "1.2.0", 0)]
        [InlineData("1.2.0-beta", "1.2.1", -1)]
        [InlineData(null, "0.1.0", -1)]
        [InlineData("junk", "0.0.1", -1)]
        public void Versions_order_numerically_and_unreadable_ones_first(string a, string b, int sign)
        {
            // Checking both argument orders shows that Compare is antisymmetric. A null or
            // unreadable version sorts before any readable one on either side, "v1.2" equals
            // "1.2.0", and a "-beta" suffix still sorts below the next patch.
            Assert.Equal(sign, Math.Sign(AppVersions.Compare(a, b)));
            Assert.Equal(-sign, Math.Sign(AppVersions.Compare(b, a)));
        }

        [Fact]
        public void Only_net48_and_later_pass_the_gate()
        {
            Assert.Equal(NetFrameworkRequirement.Verdict.TooOld, NetFrameworkRequirement.Check(null));
            // These two values bracket the threshold: one below is rejected and the value itself
            // passes. A missing value (null) counts as too old.
            Assert.Equal(NetFrameworkRequirement.Verdict.TooOld, NetFrameworkRequirement.Check(528039));
            Assert.Equal(NetFrameworkRequirement.Verdict.Ok, NetFrameworkRequirement.Check(528040));
            Assert.StartsWith("4.7.2", NetFrameworkRequirement.Describe(461814));
        }

        [Fact]
        public void Render_mode_weighs_safe_mode_env_saved_choice_and_a_start_that_never_drew()
        {
            // Going by the order in the test name, the arguments are safe mode, an environment
            // value, a saved choice and a start that never drew. Safe mode or a saved choice gives
            // software rendering without persisting it. Only a start that never drew persists it,
            // and an environment value of "0" overrides the others.
            var safe = RenderModePolicy.Decide(true, null, false, false);
            Assert.True(safe.Software); Assert.False(safe.Persist);
            Assert.False(RenderModePolicy.Decide(false, "0", true, true).Software);
            var saved = RenderModePolicy.Decide(false, null, true, true);
            Assert.True(saved.Software); Assert.False(saved.Persist);
            var hung = RenderModePolicy.Decide(false, null, false, true);
            Assert.True(hung.Software); Assert.True(hung.Persist);
            Assert.False(RenderModePolicy.Decide(false, null, false, false).Software);
        }

        [Fact]
        public void Masking_removes_the_players_name_pc_mail_and_address()
        {
            var s = LogMasker.Mask(@"C:\Users\Frodo Baggins\Documents\x.log on SHIRE-PC from 81.2.69.160, mail frodo@shire.me, user frodo", "frodo", "SHIRE-PC");
            // This check ignores case, so the name must be gone in every casing, in the profile
            // path and in the mail address alike.
            Assert.DoesNotContain("Frodo", s, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("SHIRE-PC", s);
            Assert.DoesNotContain("81.2.69.160", s);
            Assert.Contains(@"C:\Users\<user>\Documents", s);
            Assert.Equal(@"C:\Users\<user>\x", LogMasker.Mask(@"C:\Users\User\x", "User", "PC1")); // masked once, not inside "<user>"
        }

        [Fact]
        public void Prune_deletes_only_logs_older_than_the_limit_and_lines_are_raised()
        {
            using var w = new TestWorld();
            var log = new UpdaterLog(Path.Combine(w.Root, "logs"));
            LogLine seen = null;
            // The test reads seen right after Warn returns, so it relies on Line being raised
            // before Warn returns.
            log.Line += l => seen = l;
            log.Warn("fresh");
            Assert.Equal(LogLevel.Warn, seen.Level);
            var old = Path.Combine(log.LogDir, "updater-20000101.log");
            File.WriteAllText(old, "old");
            // Back-dating the file by 31 days puts it past the 30-day limit given to Prune. The
            // log that Warn just wrote stays, which leaves exactly one file.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            log.Prune(30);
            Assert.False(File.Exists(old));
            Assert.Single(Directory.GetFiles(log.LogDir));
        }

        [Fact]
        public void A_damaged_state_file_gives_defaults()
        {
            using var w = new TestWorld();
            var paths = new UpdaterPaths(w.Home);
            new UpdaterState { Channel = "beta" }.Save(paths.StateFile);
            // Saving first gives the file a channel other than the default. Overwriting it with
            // broken JSON then shows that Load falls back to defaults instead of keeping "beta" or
            // failing.
            File.WriteAllText(paths.StateFile, "{ not json");
            Assert.Equal("stable", UpdaterState.Load(paths.StateFile).Channel);
        }

        [Fact]
        public void Default_paths_honour_the_sandbox_home()
        {
            // The variable is process-wide, so its old value is put back in finally to keep later
            // tests unaffected.
            var before = Environment.GetEnvironmentVariable("LOTR_UPDATER_HOME");
            try
            {
                Environment.SetEnvironmentVariable("LOTR_UPDATER_HOME", Path.Combine(Path.GetTempPath(), "sandbox", "LotRMPUpdater"));
                Assert.Equal("LotRMPUpdater", Path.GetFileName(UpdaterPaths.Default().Home));
                Assert.StartsWith(Path.Combine(Path.GetTempPath(), "sandbox"), UpdaterPaths.Default().Home);
            }
            finally { Environment.SetEnvironmentVariable("LOTR_UPDATER_HOME", before); }
        }

        [Fact]
        public void Player_errors_name_the_kind_and_keep_the_detail()
        {
            Assert.Equal(ProblemKind.AccessDenied, PlayerErrors.Classify(new UnauthorizedAccessException("no")));
            Assert.Equal(ProblemKind.DiskFull, PlayerErrors.Classify(new IOException("full", unchecked((int)0x80070070))));
            // The rollback exception wraps the real cause, so the detail must carry the inner
            // exception's type and message, not only the outer one's.
            var p = PlayerErrors.ForInstall(new RollbackIncompleteException("half", new IOException("locked", unchecked((int)0x80070020))));
            Assert.Equal(ProblemKind.RollbackIncomplete, p.Kind);
            Assert.Contains("IOException: locked", p.Detail);
            Assert.Equal(ProblemKind.FileInUse, PlayerErrors.ForVerify(new FileInUseException("a.dll", new[] { "Bannerlord" }, null)).Kind);
            // A plain InvalidOperationException passes its message through to the player
            // unchanged.
            Assert.Equal("Nothing is installed yet.", PlayerErrors.ForVerify(new InvalidOperationException("Nothing is installed yet.")).Message);
        }
    }
}
