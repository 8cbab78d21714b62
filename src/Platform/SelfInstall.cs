using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Logging;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.SelfUpdate;
using IOFile = System.IO.File;

namespace Lotr.Updater.Platform;

// The one copy of the updater that is installed on the machine, with its shortcuts and its
// uninstall entry.
public static class SelfInstall
{
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LotRMPUpdater";
    public const string DisplayName = "LotR MP Event updater";
    public const string ShortcutName = "LotR MP Event Updater";

    public static string InstalledExe(UpdaterPaths p) => p.InstalledExe;

    public static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LotR MP Event Updater.lnk");

    public static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LotR MP Event Updater.lnk");

    public static string CurrentExe => Assembly.GetEntryAssembly().Location;

    /// <summary>
    /// Full paths normalise relative parts and case, so the same file reached two ways still counts
    /// as the installed copy.
    /// </summary>
    public static bool IsRunningInstalledCopy(UpdaterPaths p) => string.Equals(
        Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe(p)), StringComparison.OrdinalIgnoreCase);

    // Where a run puts its shortcuts. A normal run uses the real ones and registers the uninstall
    // entry. A developer run puts them under the test home instead, so the real installation is
    // not disturbed.
    public static Targets TargetsFor(StartOptions o, UpdaterPaths p) =>
        o != null && o.Dev
            ? new Targets {
                StartMenuLnk = Path.Combine(p.Home, "test-shortcuts", "Start Menu", "LotR MP Event Updater.lnk"),
                DesktopLnk   = Path.Combine(p.Home, "test-shortcuts", "Desktop", "LotR MP Event Updater.lnk"),
                Registry = false,
                DesktopDoneMarker = Path.Combine(p.Home, "desktop-shortcut.done"),
              }
            : new Targets {
                StartMenuLnk = StartMenuShortcut, DesktopLnk = DesktopShortcut, Registry = true,
                DesktopDoneMarker = Path.Combine(p.Home, "desktop-shortcut.done"),
              };

    // ------------------------------------------------------------- copying in

    public enum CopyResult { Copied, Failed, PeerKept }

    /// <summary>
    /// Result of asking a running installed copy to give way: either it kept its exe, or a lock to
    /// hold while replacing it.
    /// </summary>
    public sealed class TakeOver
    {
        // Held while the installed copy is replaced; disposing it releases it.
        public IDisposable Lock { get; set; }
        public bool PeerKept { get; set; }
    }

    // Copies this exe next to the installed one, then moves it in place. If the installed copy is
    // in use, the running copy is asked to close and the move is retried.
    public static CopyResult CopyIn(UpdaterPaths p, UpdaterLog log, Func<TakeOver> takeOver)
    {
        var target = InstalledExe(p);
        // Copying to a side file first means a failed copy never leaves the installed exe
        // half-written.
        var tmp = target + ".new";
        try
        {
            Directory.CreateDirectory(p.AppDir);
            IOFile.Copy(CurrentExe, tmp, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
        {
            log.Warn("Could not install the updater in " + p.AppDir + " (" + e.Message +
                     "). It still works from where it is.");
            return CopyResult.Failed;
        }

        Exception lastError = null;
        // Four quick tries, about two seconds, cover a copy that is just exiting before the
        // running one is disturbed.
        for (int i = 0; i < 4; i++)
        {
            if (TryPutInPlace(tmp, target, out lastError))
            {
                log.Info("Installed the updater " + FileVersionOf(target) + " in " + p.AppDir + ".");
                return CopyResult.Copied;
            }
            Thread.Sleep(500);
        }

        // The installed updater is running: ask it to close, then retry for a while.
        log.Info("The installed updater is in use (" + lastError?.Message + "); asking the running copy to close.");
        // takeOver is called only after the quick retries fail; it must not return null.
        var held = takeOver();
        if (held.PeerKept)
        {
            // The running copy keeps its exe; this copy runs from where it is.
            TryDelete(tmp);
            return CopyResult.PeerKept;
        }
        // No lock and no kept peer falls through to the failure path without more retries.
        if (held.Lock != null)
        {
            using (held.Lock)
            {
                // Up to thirty tries, about fifteen seconds, while the lock is held for the
                // running copy to exit.
                for (int i = 0; i < 30; i++)
                {
                    if (TryPutInPlace(tmp, target, out lastError))
                    {
                        log.Info("Installed the updater " + FileVersionOf(target) + " in " + p.AppDir + ".");
                        return CopyResult.Copied;
                    }
                    Thread.Sleep(500);
                }
            }
        }

        log.Warn("Could not install the updater in " + p.AppDir + " (" + lastError?.Message +
                 "). It still works from where it is.");
        TryDelete(tmp);
        return CopyResult.Failed;
    }

    // Deletes the old exe and moves the new one in its place.
    private static bool TryPutInPlace(string tmp, string target, out Exception error)
    {
        error = null;
        try {
            // Delete then move is not atomic: if the move fails, the installed exe is gone until a
            // later try succeeds.
            if (IOFile.Exists(target)) IOFile.Delete(target);
            IOFile.Move(tmp, target);
            return true;
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
            error = e; return false;
        }
    }

    private static void TryDelete(string f)
    {
        try { if (IOFile.Exists(f)) IOFile.Delete(f); } catch (Exception) { }
    }

    // The file version, normalized by the shared policy.
    public static string FileVersionOf(string exe)
    {
        try { return SelfInstallPolicy.NormalizeFileVersion(FileVersionInfo.GetVersionInfo(exe).FileVersion); }
        catch (Exception) { return null; }
    }

    // ------------------------------------------------------------- being found

    // Three things, each of which the player can see: a copy of the updater, a shortcut in the Start
    // menu, and an entry in Settings -> Apps (which is what makes it uninstallable there).
    public static string Ensure(UpdaterPaths p, string version, UpdaterLog log) => Ensure(p, version, log, null);

    public static string Ensure(UpdaterPaths p, string version, UpdaterLog log, Targets targets)
    {
        var target = InstalledExe(p);
        targets = targets ?? TargetsFor(null, p);
        try
        {
            // Copies only when running from elsewhere and the installed copy is missing or older;
            // an equal version is also left alone.
            if (!IsRunningInstalledCopy(p) && !InstalledIsNewer(target, version, log))
            {
                Directory.CreateDirectory(p.AppDir);
                // Unlike CopyIn this overwrites in place, so it fails with an IOException if the
                // installed copy is running; that is logged here, and the entry and shortcuts
                // below still go to the copy that is there.
                try
                {
                    IOFile.Copy(CurrentExe, target, true);
                    log.Info("Installed the updater in " + p.AppDir);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    log.Warn("Could not copy the updater to " + p.AppDir + " (" + e.Message + ").");
                }
            }

            if (targets.Registry)
            {
                // A per-user uninstall entry.
                using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
                key.SetValue("DisplayName", DisplayName);
                // The version of the copy that is installed, which may be a newer one kept above.
                key.SetValue("DisplayVersion", FileVersionOf(target) ?? version);
                key.SetValue("Publisher", "LotR MP Event team");
                key.SetValue("DisplayIcon", target + ",0");
                key.SetValue("InstallLocation", p.AppDir);
                key.SetValue("UninstallString", "\"" + target + "\" --uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in kilobytes; this throws if the installed exe is absent, which happens
                // when the copy above failed and no copy was installed before.
                key.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024),
                             RegistryValueKind.DWord);
            }

            // The Start menu shortcut is recreated whenever missing, unlike the desktop one.
            if (!IOFile.Exists(targets.StartMenuLnk))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targets.StartMenuLnk));
                CreateShortcut(targets.StartMenuLnk, target, null, "Keeps the LotR MP Event mod up to date");
            }

            // One-shot: the player may delete the shortcut and keep it deleted. Without the marker it
            // would be recreated on every launch.
            if (!IOFile.Exists(targets.DesktopDoneMarker))
            {
                if (!IOFile.Exists(targets.DesktopLnk))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targets.DesktopLnk));
                    CreateShortcut(targets.DesktopLnk, target, null, "Keeps the LotR MP Event mod up to date");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(targets.DesktopDoneMarker));
                // The marker is written even when the shortcut already existed, so a player's
                // shortcut counts as the one-shot.
                IOFile.WriteAllText(targets.DesktopDoneMarker,
                    "Desktop shortcut created once; delete this file to get it back at the next start." + "\r\n");
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
        {
            log.Warn("Could not finish setting up the updater (" + e.Message + "). It still works from where it is.");
        }
        return target;
    }

    private static bool InstalledIsNewer(string installed, string runningVersion, UpdaterLog log)
    {
        if (!IOFile.Exists(installed)) return false;
        var installedVersion = FileVersionOf(installed);
        int cmp = AppVersions.Compare(installedVersion, runningVersion);
        // A null or unreadable installed version is left to AppVersions.Compare; only a strictly
        // lower one gets replaced.
        if (cmp < 0) return false;             // the running copy is the one to keep fresh here
        if (cmp > 0) log.Info("The installed updater (" + installedVersion + ") is newer than this copy (" +
                              runningVersion + "); it is kept.");
        return true;
    }

    internal static void CreateShortcut(string lnk, string target, string arguments, string description)
    {
        // Shell-link creation through COM, reached by name so nothing references the COM type
        // library.
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            var shell = Activator.CreateInstance(t);
            // Late binding through InvokeMember keeps the project free of a COM interop reference;
            // CreateShortcut only builds an object, and nothing is written before Save.
            var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var scT = sc.GetType();
            scT.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            if (!string.IsNullOrEmpty(arguments))
                scT.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { arguments });
            scT.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            scT.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
            scT.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            scT.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch (Exception) { /* a shortcut that cannot be written is not worth a crash */ }
    }

    // ------------------------------------------------------------- being removed

    public static void Remove(UpdaterPaths p)
    {
        // The folder name check guards the recursive deletes below against a misconfigured home
        // path.
        if (!string.Equals(Path.GetFileName(p.Home.TrimEnd('\\')), "LotRMPUpdater", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to remove an unexpected folder: " + p.Home);

        // Each step is attempted on its own so one failure does not stop the others.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
        try { if (IOFile.Exists(StartMenuShortcut)) IOFile.Delete(StartMenuShortcut); } catch (Exception) { }
        try { if (IOFile.Exists(DesktopShortcut)) IOFile.Delete(DesktopShortcut); } catch (Exception) { }
        try
        {
            // Turn off starting with Windows.
            new StartupRegistration(StartupRegistration.UserStartupFolder, InstalledExe(p), new ComShortcutWriter()).Disable();
        }
        catch (Exception) { }

        foreach (var d in new[] { Path.Combine(p.Home, "cache"), p.BackupRoot, p.LogDir })
            try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch (Exception) { }
        // Only top-level files; other subfolders are left for the delayed rmdir.
        foreach (var f in Directory.Exists(p.Home) ? Directory.GetFiles(p.Home) : new string[0])
            try { IOFile.Delete(f); } catch (Exception) { }

        // The folder goes once this process has exited: its running exe cannot be deleted before. cmd
        // tries again each second (ping waits) until the folder is gone, for ten minutes at most, so a
        // confirmation left open for a while does not keep the folder.
        // The folder reaches cmd through the environment, expanded after the command is parsed.
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            "/v:on /c for /l %i in (1,1,600) do if exist \"!LOTR_UPDATER_REMOVE_DIR!\" (ping 127.0.0.1 -n 2 >nul & rmdir /s /q \"!LOTR_UPDATER_REMOVE_DIR!\")")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        // Passing the path through an environment variable with delayed expansion keeps quotes or
        // & in it from being parsed as cmd syntax.
        psi.EnvironmentVariables["LOTR_UPDATER_REMOVE_DIR"] = p.Home;
        Process.Start(psi)?.Dispose();
    }

    public sealed class Targets
    {
        public string StartMenuLnk { get; set; }
        public string DesktopLnk { get; set; }
        public bool Registry { get; set; }
        public string DesktopDoneMarker { get; set; }
    }
}
