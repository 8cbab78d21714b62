using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Core.Planning;
using Lotr.Updater.Core.SelfUpdate;

namespace Lotr.Updater.Core.Headless
{
    /// <summary>What a headless run does besides the check (from <c>--check-only</c>, <c>--self-update</c>, <c>--send-support</c>).</summary>
    public sealed class HeadlessOptions
    {
        /// <summary>Check only: report what an install would do, install nothing.</summary>
        public bool CheckOnly { get; set; }

        /// <summary>Also check for, and download, a newer updater.</summary>
        public bool SelfUpdate { get; set; }

        /// <summary>Also upload the support log and report its code.</summary>
        public bool SendSupport { get; set; }
    }

    /// <summary>
    /// The test agent's run without a window: check, then install when there is something to
    /// install, writing <c>key=value</c> lines that end in <c>result=OK</c> or <c>result=FAIL</c>.
    /// </summary>
    public static class HeadlessRunner
    {
        /// <summary>Exit code of a run that did all it was asked.</summary>
        public const int ExitOk = 0;

        /// <summary>Exit code of a run that failed; the report says why.</summary>
        public const int ExitFail = 1;

        /// <summary>Runs, writes the report, and returns the process exit code.</summary>
        public static async Task<int> RunAsync(UpdaterService service, HeadlessOptions options, TextWriter report, CancellationToken ct)
        {
            report.WriteLine("updater=" + service.Config.AppVersion);
            report.WriteLine("server=" + service.Config.BaseUrl);

            if (options.SelfUpdate && !await SelfUpdateAsync(service, report, ct).ConfigureAwait(false)) return Fail(report);

            var search = service.LocateGame();
            if (service.Game == null)
            {
                report.WriteLine("game=none");
                report.WriteLine("error=" + OneLine(search.Message));
                return Fail(report);
            }
            report.WriteLine("game=" + service.Game.Root);

            var check = await service.CheckAsync(null, ct).ConfigureAwait(false);
            if (check.Error != null)
            {
                report.WriteLine("check=" + (check.RollbackOffered ? "rollback-offered" : "error"));
                report.WriteLine("error=" + OneLine(check.Error));
                if (check.ErrorDetail != null) report.WriteLine("error_detail=" + OneLine(check.ErrorDetail));
                return Fail(report);
            }
            var plan = check.Plan;
            report.WriteLine("release=" + check.Manifest.ReleaseId);
            report.WriteLine("check=" + (plan.HasChanges ? "update" : "ok"));
            report.WriteLine("changes=" + plan.Modules.Sum(m => m.Actions.Count));
            report.WriteLine("download_bytes=" + plan.DownloadBytes);
            foreach (var issue in plan.Issues.Where(i => i.Severity != IssueSeverity.Message))
                report.WriteLine("issue=" + issue.Severity.ToString().ToLowerInvariant() + ": " + OneLine(issue.Text));

            if (!options.CheckOnly && plan.HasChanges)
            {
                if (plan.IsBlocked)
                {
                    report.WriteLine("install=blocked");
                    return Fail(report);
                }
                try
                {
                    var backup = await service.InstallAsync(plan, null, ct).ConfigureAwait(false);
                    report.WriteLine("install=ok");
                    report.WriteLine("installed=" + check.Manifest.ReleaseId);
                    // The backup folder exists only when the install replaced or removed a file.
                    if (plan.BackupBytes > 0) report.WriteLine("backup=" + backup);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    var problem = PlayerErrors.ForInstall(ex);
                    report.WriteLine("install=failed");
                    report.WriteLine("error=" + OneLine(problem.Message));
                    report.WriteLine("error_detail=" + OneLine(problem.Detail));
                    return Fail(report);
                }
            }

            if (options.SendSupport)
            {
                try
                {
                    var code = await service.SendSupportAsync(service.BuildSupportLog(), ct).ConfigureAwait(false);
                    report.WriteLine("support_code=" + code.Code);
                    report.WriteLine("support_expires=" + code.ExpiresAt);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    report.WriteLine("support=failed");
                    report.WriteLine("error=" + OneLine(PlayerErrors.Technical(ex)));
                    return Fail(report);
                }
            }

            report.WriteLine("result=OK");
            return ExitOk;
        }

        /// <summary>
        /// Checks for a newer updater and downloads it (signature and hash checked); the swap
        /// happens on the next start, as for the window.
        /// </summary>
        private static async Task<bool> SelfUpdateAsync(UpdaterService service, TextWriter report, CancellationToken ct)
        {
            try
            {
                var su = service.SelfUpdate;
                // A pending update that was already downloaded is reused, as the window does.
                var pending = su.Pending;
                if (pending == null)
                {
                    var offer = await su.CheckAsync(service.State.Channel, service.State.SkippedUpdaterVersion, ct).ConfigureAwait(false);
                    if (offer != null) pending = await su.DownloadAsync(offer, null, ct).ConfigureAwait(false);
                }
                report.WriteLine("self_update=" + (pending != null ? "downloaded " + pending.Version : "none"));
                return true;
            }
            catch (Exception ex) when (ex is SelfUpdateException || ex is HttpFetchException || ex is IOException || ex is UnauthorizedAccessException)
            {
                report.WriteLine("self_update=failed");
                report.WriteLine("error=" + OneLine(ex.Message));
                return false;
            }
        }

        private static int Fail(TextWriter report)
        {
            report.WriteLine("result=FAIL");
            return ExitFail;
        }

        // Each value stays on its own line, so the report reads as key=value lines.
        private static string OneLine(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");
    }
}
