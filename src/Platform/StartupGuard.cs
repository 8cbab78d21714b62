using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.SelfUpdate;
using Microsoft.Win32;

namespace Lotr.Updater.Platform;

/// <summary>
/// Start-up support for the updater: traces each start-up step, catches unhandled exceptions
/// and writes them into a crash report, shows native message boxes titled "LotR MP Event updater",
/// checks the installed .NET Framework release and falls back to software rendering when the
/// first frame does not appear in time.
/// </summary>
public static class StartupGuard
{
    private const string Caption = "LotR MP Event updater";

    private static IUpdaterLog? _log;
    private static UpdaterPaths? _paths;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly List<string> Steps = new();
    private static int _handlersHooked;
    private static int _fatalShown;
    private static Timer? _watchdog;
    private static bool _rendered;
    // Rendered (UI thread) and the watchdog (pool thread) check and claim _rendered under it.
    private static readonly object RenderGate = new();
    private static string _version = "?";

    /// <summary>The first frame has to appear within this time.</summary>
    public static readonly TimeSpan RenderTimeout = TimeSpan.FromSeconds(15);

    public const uint MB_OK = 0x00000000;
    public const uint MB_OKCANCEL = 0x00000001;
    public const uint MB_YESNO = 0x00000004;
    public const uint MB_ICONERROR = 0x00000010;
    public const uint MB_ICONQUESTION = 0x00000020;
    public const uint MB_ICONWARNING = 0x00000030;
    public const int IDOK = 1;
    public const int IDYES = 6;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>True once the start-up has been marked as finished.</summary>
    public static bool Ready { get; private set; }

    /// <summary>True when WPF was switched to software rendering for this start-up.</summary>
    public static bool SoftwareRendering { get; private set; }

    public static void Init(IUpdaterLog log, UpdaterPaths paths, string version)
    {
        _log = log;
        _paths = paths;
        _version = version;
        HookGlobalHandlers();
    }

    /// <summary>Points the exception logging at another log; null is ignored.</summary>
    public static void UseLog(IUpdaterLog? log)
    {
        if (log != null)
        {
            _log = log;
        }
    }

    public static void Trace(string step)
    {
        var entry = "Start-up: " + step + " (+" + Clock.ElapsedMilliseconds + " ms)";
        lock (Steps)
        {
            Steps.Add(entry);
        }
        try
        {
            _log?.Write(LogLevel.Detail, entry);
        }
        catch (Exception)
        {
        }
    }

    public static void HookGlobalHandlers()
    {
        // Handlers are hooked at most once per process; a second call, from Init or directly,
        // returns here so the crash report is never written twice.
        if (Interlocked.Exchange(ref _handlersHooked, 1) == 1)
        {
            return;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A non-Exception object is wrapped so the report always has something to print; the
            // report is written before any dialog, since the process may end right after.
            var path = WriteCrashReport(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)), "unhandled exception" + (e.IsTerminating ? " (the app stops)" : ""));
            if (e.IsTerminating)
            {
                ShowFatal(path);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogException(e.Exception, "background task (ignored)");
            // Marking it observed keeps an unobserved task failure from ending the process; it is
            // only logged.
            e.SetObserved();
        };
    }

    public static void LogException(Exception? ex, string where)
    {
        try
        {
            _log?.Write(LogLevel.Error, "Unexpected error in " + where + ": " + ex);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Folds an exception into a single file: the version and where it stopped, the start-up steps
    /// so far, the Windows version and the .NET Framework release.
    /// </summary>
    public static string? WriteCrashReport(Exception? ex, string where)
    {
        LogException(ex, where);
        try
        {
            // Before Init supplies paths, reports go to a folder under the user's temp directory.
            var dir = _paths?.LogDir ?? Path.Combine(Path.GetTempPath(), "LotRMPUpdater");
            Directory.CreateDirectory(dir);
            // The name has one-second resolution, so two crashes in the same second write to the
            // same file and the later one replaces the first.
            var report = Path.Combine(dir, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder();
            text.AppendLine("LotR MP Event updater crash report");
            text.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture));
            text.AppendLine("Version: " + _version);
            text.AppendLine("Exe: " + SafeExePath());
            text.AppendLine("Where: " + where);
            text.AppendLine("Start-up finished: " + Ready + " · software rendering: " + SoftwareRendering);
            text.AppendLine("Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
            text.AppendLine(".NET Framework release: " + NetFrameworkRelease()?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            text.AppendLine();
            text.AppendLine("Start-up steps:");
            lock (Steps)
            {
                foreach (var step in Steps)
                {
                    text.AppendLine("  " + step);
                }
            }
            text.AppendLine();
            // ex is not null-checked here; a null ex throws into the catch below and the method
            // returns null without writing a report.
            text.AppendLine(ex!.ToString());
            // The whole report goes through LogMasker before it touches disk, including the
            // start-up steps and exception text.
            File.WriteAllText(report, LogMasker.Mask(text.ToString()), new UTF8Encoding(false));
            try
            {
                _log?.Write(LogLevel.Error, "Crash report saved: " + report);
            }
            catch (Exception)
            {
            }
            return report;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Puts up the error dialog, once.</summary>
    public static void ShowFatal(string? reportPath)
    {
        // Only the first caller shows the dialog; later fatal errors in the same process stay
        // silent.
        if (Interlocked.Exchange(ref _fatalShown, 1) == 1)
        {
            return;
        }
        // Ready picks the wording: before start-up finishes the failure is reported as "could not
        // start".
        var what = Ready ? "The updater stopped because of an unexpected error." : "The updater could not start.";
        var where = reportPath != null ? " A report was saved:\n" + reportPath : " (The report could not be saved.)";
        Message(what + where + "\n\nYou can send it to the team from the Support page next time, or attach it in a Discord ticket.", MB_ICONERROR);
    }

    /// <summary>The outermost start-up <c>catch</c>: report it, show the dialog, return an exit code.</summary>
    public static int Fatal(Exception ex, string where)
    {
        var path = WriteCrashReport(ex, where);
        ShowFatal(path);
        return 1;
    }

    private static string? SafeExePath()
    {
        try
        {
            return Assembly.GetEntryAssembly()?.Location;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A native message box titled "LotR MP Event updater", topmost and brought to the foreground.</summary>
    public static int Message(string text, uint flags)
    {
        try
        {
            // Topmost and foreground flags are added because there may be no window of our own yet
            // to own the box.
            return MessageBoxW(IntPtr.Zero, text, Caption, flags | 0x00010000 /* MB_TOPMOST */ | 0x00040000 /* MB_SETFOREGROUND */);
        }
        catch (Exception)
        {
            // 0 matches neither IDOK nor IDYES, so a failed box reads as a refusal.
            return 0;
        }
    }

    /// <summary>
    /// .NET Framework's own release number (<c>HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full</c>,
    /// "Release"), or null when there is no v4 runtime at all.
    /// </summary>
    public static int? NetFrameworkRelease()
    {
        // An integer in LOTR_FAKE_NETFX_RELEASE overrides the registry value; a non-numeric value
        // is ignored.
        var fake = Environment.GetEnvironmentVariable("LOTR_FAKE_NETFX_RELEASE");
        if (!string.IsNullOrEmpty(fake) && int.TryParse(fake, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var forced))
        {
            return forced;
        }
        try
        {
            // The 64-bit registry view is opened explicitly so the same key is read from a 32-bit
            // or 64-bit process.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            // A missing key or a non-integer value both give null.
            return key?.GetValue("Release") is int value ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// False (and a Microsoft download link offered) on a PC without .NET Framework 4.8.
    /// </summary>
    public static bool NetFrameworkIsSupported()
    {
        var release = NetFrameworkRelease();
        // Only the TooOld verdict blocks; any other verdict lets start-up continue.
        if (NetFrameworkRequirement.Check(release) != NetFrameworkRequirement.Verdict.TooOld)
        {
            return true;
        }
        var open = Message(
            "This updater needs Microsoft .NET Framework 4.8. This PC has version " + NetFrameworkRequirement.Describe(release) + ".\n\n" +
            "Open the Microsoft download page now? Install \".NET Framework 4.8 Runtime\", restart the PC if Windows asks, then start the updater again.\n\n" +
            "https://dotnet.microsoft.com/download/dotnet-framework/net48",
            MB_YESNO | MB_ICONWARNING);
        if (open == IDYES)
        {
            try
            {
                var info = new ProcessStartInfo("https://dotnet.microsoft.com/download/dotnet-framework/net48")
                {
                    UseShellExecute = true,
                };
                Process.Start(info)?.Dispose();
            }
            catch (Exception)
            {
            }
        }
        // False is returned whether or not the download page opened.
        return false;
    }

    // ---------------- software rendering ----------------

    private static string SoftwareChoiceFile => Path.Combine(_paths!.Home, "render-software.txt");
    private static string PendingRenderFile => Path.Combine(_paths!.Home, "render-pending.txt");

    /// <summary>Decides between hardware and software rendering for this start-up.</summary>
    public static void ChooseRenderMode(StartOptions o)
    {
        if (_paths == null)
        {
            return;
        }
        // A pending marker left over from an earlier start means that start never reached its
        // first frame; RenderModePolicy weighs it with safe mode, the environment variable and the
        // saved choice.
        var decision = RenderModePolicy.Decide(o.SafeMode, Environment.GetEnvironmentVariable("LOTR_SOFTWARE_RENDER"), File.Exists(SoftwareChoiceFile), File.Exists(PendingRenderFile));
        if (decision.Persist)
        {
            SaveSoftwareChoice(decision.Reason);
        }
        if (decision.Software)
        {
            // This must run before any WPF window is created to take effect for the process.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            SoftwareRendering = true;
        }
        // RenderCapability.Tier keeps the tier in its high word; shifting by 16 gives 0, 1 or 2.
        Trace("rendering: " + (decision.Software ? "software (" + decision.Reason + ")" : "hardware (tier " + (RenderCapability.Tier >> 16) + ")"));
    }

    private static void SaveSoftwareChoice(string reason)
    {
        try
        {
            Directory.CreateDirectory(_paths!.Home);
            File.WriteAllText(SoftwareChoiceFile, "software rendering chosen automatically " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ": " + reason + "\r\nDelete this file to try hardware rendering again.\r\n");
            _log?.Write(LogLevel.Warn, "Software rendering from now on (" + reason + "). Delete " + SoftwareChoiceFile + " to try the graphics card again.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Arms the "the first frame takes too long" watchdog — called right after the window is intended to show.</summary>
    public static void ArmRenderWatchdog()
    {
        // Arms at most once, and not after a frame has already been seen.
        if (_paths == null || _watchdog != null || _rendered)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_paths.Home);
            // The pending file survives a hang or a kill, so the next start can see this one never
            // rendered.
            File.WriteAllText(PendingRenderFile, DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
        }
        Trace("window shown");
        // One-shot timer: it fires once after RenderTimeout and does not repeat.
        _watchdog = new Timer(_ => OnRenderTimeout(), null, RenderTimeout, Timeout.InfiniteTimeSpan);
    }

    /// <summary>The first frame composited — rendering works, so the watchdog can stand down.</summary>
    public static void Rendered()
    {
        lock (RenderGate)
        {
            if (_rendered)
            {
                return;
            }
            _rendered = true;
        }
        _watchdog?.Dispose();
        try
        {
            if (_paths != null)
            {
                // Deleting the marker keeps the next start from treating this one as a failed
                // render.
                File.Delete(PendingRenderFile);
            }
        }
        catch (Exception)
        {
        }
        Trace("first frame rendered (" + (SoftwareRendering ? "software" : "hardware") + ")");
        MarkReady();
    }

    /// <summary>
    /// Runs on a thread-pool thread, not the UI thread.
    /// </summary>
    private static void OnRenderTimeout()
    {
        lock (RenderGate)
        {
            if (_rendered)
            {
                return;
            }
            // A restart claims the start, so a first frame from now on cannot also confirm it.
            _rendered = !SoftwareRendering;
        }
        // Already in software mode there is nothing further to fall back to, so it keeps waiting
        // instead of restarting in a loop.
        if (SoftwareRendering)
        {
            _log?.Write(LogLevel.Warn, "The window has not rendered after " + RenderTimeout.TotalSeconds + " s, even in software rendering. Waiting.");
            return;
        }
        // The choice is saved before restarting, so even if the restart fails the next manual
        // start uses software rendering.
        SaveSoftwareChoice("the window did not render within " + RenderTimeout.TotalSeconds + " s (graphics driver or overlay)");
        try
        {
            var exe = Program.ExePath;
            var info = new ProcessStartInfo(exe, Program.RestartArguments(false))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            };
            using (Process.Start(info))
            {
            }
            _log?.Write(LogLevel.Warn, "Restarting in software rendering.");
        }
        catch (Exception ex)
        {
            _log?.Write(LogLevel.Error, "Could not restart in software rendering (" + ex.Message + "). Start the updater again: it will use software rendering.");
        }
        try
        {
            // The hung process is killed rather than closed, since its UI thread may not respond;
            // exit code 3 is the fallback if Kill throws.
            Process.GetCurrentProcess().Kill();
        }
        catch (Exception)
        {
            Environment.Exit(3);
        }
    }

    /// <summary>Records that this start-up got as far as it can tell.</summary>
    public static void MarkReady(string? how = null)
    {
        // Only the first call counts; later calls, including from Rendered, do nothing.
        if (Ready)
        {
            return;
        }
        Ready = true;
        if (how != null)
        {
            Trace(how);
        }
        // A fresh self-update that got this far is confirmed.
        if (_paths == null)
        {
            return;
        }
        var probation = SelfUpdateProbation.Load(_paths);
        // Probation is cleared only when the running version is the one that was installed; the
        // comparison ignores case.
        if (probation != null && string.Equals(probation.Version, _version, StringComparison.OrdinalIgnoreCase))
        {
            SelfUpdateProbation.Clear(_paths);
            _log?.Write(LogLevel.Info, "Updater " + _version + " started fine after its update (start " + probation.Starts + ").");
        }
    }
}
