using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LotR.Releases.Hashing;

namespace Lotr.Updater;

/// <summary>
/// One copy per updater folder: a second launch does not start a second window racing
/// the first one over the same download and the same files.
///
/// A named mutex is the whole exclusion: the first copy holds it, the second sees
/// it and asks the first one to show itself or to exit. Four named events carry
/// those requests and the answers (show, exit, ack, bye).
///
/// The names carry a hash of the updater's own folder, so two copies installed
/// side by side do not collide, and they live in the session's Local namespace.
/// </summary>
public sealed class SingleInstance : IDisposable, Core.SelfUpdate.IInstanceChannel
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _exit;
    private readonly EventWaitHandle _ack;
    private readonly EventWaitHandle _bye;
    private readonly Core.Model.UpdaterPaths _paths;
    private readonly string _version;

    private SingleInstance(Core.Model.UpdaterPaths p, string version,
                           Mutex m, EventWaitHandle show, EventWaitHandle exit,
                           EventWaitHandle ack, EventWaitHandle bye, bool first)
    {
        _paths = p; _version = version;
        _mutex = m; _show = show; _exit = exit; _ack = ack; _bye = bye;
        IsFirst = first;
        if (first) WriteInfo();
    }

    /// <summary>True only while WE own the mutex. A copy may start without it
    /// and claim it later, once the peer has gone: see <see cref="WaitOwnership"/>.</summary>
    public bool IsFirst { get; private set; }

    public static SingleInstance TryAcquire(Core.Model.UpdaterPaths p, string version)
    {
        // The folder is lower-cased before hashing, so two spellings of the same path differing
        // only in case give the same names; 16 hex characters of the hash are kept.
        var key = Sha256Util.Of(Encoding.UTF8.GetBytes(p.Home.ToLowerInvariant())).Substring(0, 16);
        // Created without taking ownership; the zero-timeout wait below is what tries to claim it.
        var mutex = new Mutex(false, @"Local\LotRMPUpdater-" + key); // the updater folder is the identity
        bool first;
        // A zero timeout never blocks: the second copy finds out at once that it is not first.
        try { first = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { first = true; } // previous owner crashed: we own it now
        // Auto-reset: each Set wakes one waiter and then clears itself, so one request is handled
        // once.
        var show  = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LotRMPUpdater-show-" + key);
        var exit  = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LotRMPUpdater-exit-" + key);
        var ack   = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LotRMPUpdater-ack-"  + key);
        var bye   = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LotRMPUpdater-bye-"  + key);
        return new SingleInstance(p, version, mutex, show, exit, ack, bye, first);
    }

    /// <summary>Run in the first instance: events from another process ask it to
    /// show itself or to exit.</summary>
    public void Listen(Action onShow, Action onExit)
    {
        // A background thread, so this blocking wait never keeps the process alive at exit.
        var thread = new Thread(() =>
        {
            try
            {
                var handles = new[] { _show, _exit };
                while (true)
                {
                    var i = WaitHandle.WaitAny(handles);
                    // The callbacks run on this thread; the callers hand the work on to the UI
                    // dispatcher.
                    if (i == 0) onShow();
                    else if (i == 1) onExit();
                }
            }
            catch (ObjectDisposedException) { /* closing */ }
        }) { IsBackground = true, Name = "single-instance" };
        thread.Start();
    }

    /// <summary>Answer a knock: this copy stays and is on screen.</summary>
    public void Ack()
    {
        try { _ack.Set(); } catch (ObjectDisposedException) { /* closing */ }
    }

    /// <summary>Answer a request to exit: this copy is leaving.</summary>
    public void Bye()
    {
        try { _bye.Set(); } catch (ObjectDisposedException) { /* closing */ }
    }

    /// <summary>Ask the first copy to come to the front. Returns immediately.</summary>
    public void RequestShow()
    {
        _ack.Reset(); // a stale answer from the last knock must not count for this one
        _bye.Reset();
        _show.Set();
    }

    /// <summary>Ask the first copy to close. Returns immediately; the caller
    /// decides how long it will wait for the ownership to become free.</summary>
    public void RequestExit()
    {
        // Both answers are cleared first, as in RequestShow, so a leftover Ack or Bye cannot
        // answer this request.
        _ack.Reset();
        _bye.Reset();
        _exit.Set();
    }

    public Core.SelfUpdate.PeerReply WaitReply(TimeSpan timeout)
    {
        // WaitAny gives the index of the event that fired, or WaitTimeout when neither fired in
        // time; that becomes None.
        var i = WaitHandle.WaitAny(new[] { _ack, _bye }, timeout);
        return i == 1 ? Core.SelfUpdate.PeerReply.Bye
             : i == 0 ? Core.SelfUpdate.PeerReply.Ack
             : Core.SelfUpdate.PeerReply.None;
    }

    /// <summary>
    /// Wait for the other copy to give up the mutex; once it is ours, this copy
    /// becomes the first and records itself.
    /// </summary>
    public bool WaitOwnership(TimeSpan timeout)
    {
        // A copy that already owns the mutex returns at once without waiting again.
        if (IsFirst) return true;
        bool got;
        try { got = _mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { got = true; }
        if (got)
        {
            IsFirst = true;
            // The record is written only after the mutex is taken, so the file names the process
            // that holds it.
            WriteInfo();
        }
        return got;
    }

    private string InfoFile => Path.Combine(_paths.Home, "instance.txt");

    /// <summary>Who holds the mutex. The file is a convenience; decisions never
    /// rest on it alone, because it can outlive the process.</summary>
    private void WriteInfo()
    {
        try
        {
            Directory.CreateDirectory(_paths.Home);
            File.WriteAllText(InfoFile,
                "pid=" + Process.GetCurrentProcess().Id + "\n" +
                "version=" + _version + "\n" +
                "exe=" + Program.ExePath + "\n",
                new UTF8Encoding(false));
        }
        catch (Exception) { /* the mutex is what counts */ }
    }

    /// <summary>The second instance's view of the first: which process and what
    /// version holds the mutex.</summary>
    public PeerInfo? ReadPeer()
    {
        try
        {
            if (!File.Exists(InfoFile)) return null;
            var kv = File.ReadAllLines(InfoFile)
                .Select(l => l.Split(new[] { '=' }, 2))
                .Where(a => a.Length == 2)
                .ToDictionary(a => a[0].Trim(), a => a[1].Trim(), StringComparer.Ordinal);
            if (!kv.TryGetValue("pid", out var s) ||
                !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) ||
                pid == Process.GetCurrentProcess().Id)
                return null;
            // The file can outlive its owner: only name a process that still
            // looks like an updater.
            using (var p = Process.GetProcessById(pid))
            {
                if (!PeerProcesses.LooksLikeUpdater(p)) return null;
            }
            kv.TryGetValue("version", out var v);
            kv.TryGetValue("exe", out var e);
            return new PeerInfo { Pid = pid, Version = v, Exe = e };
        }
        catch (Exception) { return null; }
    }

    public void Dispose()
    {
        if (IsFirst)
        {
            try // only while it still names this process: never erase a successor's record
            {
                // The pid line is compared with its newline, so pid 12 does not match a record for
                // pid 123.
                if (File.Exists(InfoFile) &&
                    File.ReadAllText(InfoFile).StartsWith("pid=" + Process.GetCurrentProcess().Id + "\n", StringComparison.Ordinal))
                    File.Delete(InfoFile);
            }
            catch (Exception) { /* best effort */ }
            // Release throws ApplicationException when this thread does not own the mutex; that is
            // ignored.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* not the owner */ }
        }
        _mutex.Dispose();
        _show.Dispose();
        _exit.Dispose();
        _ack.Dispose();
        _bye.Dispose();
    }
}

/// <summary>What the mutex holder wrote about itself.</summary>
public sealed class PeerInfo
{
    public int Pid { get; set; }
    public string? Version { get; set; }
    public string? Exe { get; set; }
}

/// <summary>Finding and closing other copies of this updater.</summary>
public static class PeerProcesses
{
    /// <summary>
    /// Is this process a copy of this updater (by its process name) that is still running.
    /// </summary>
    public static bool LooksLikeUpdater(Process p)
    {
        try
        {
            // HasExited is checked after the name, since a process that has exited can still be
            // looked up by its id.
            return p.ProcessName.StartsWith("LotRMPUpdater", StringComparison.OrdinalIgnoreCase) && !p.HasExited;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The process's executable path, or null when it cannot be read.</summary>
    public static string? PathOf(Process p)
    {
        try { return p.MainModule?.FileName; }
        catch (Exception) { return null; }
    }

    /// <summary>The normalized file version of an executable, or null.</summary>
    public static string? VersionOf(string exe)
    {
        try { return Core.SelfUpdate.SelfInstallPolicy.NormalizeFileVersion(FileVersionInfo.GetVersionInfo(exe).FileVersion); }
        catch (Exception) { return null; }
    }

    /// <param name="knownPid">The process the instance file named; it is checked first.</param>
    public static List<Process> Find(Core.Model.UpdaterPaths paths, bool testHome, int? knownPid)
    {
        var list = new List<Process>();
        var me = Process.GetCurrentProcess().Id;
        var session = Process.GetCurrentProcess().SessionId;
        if (knownPid is int k && k != me)
            try
            {
                var p = Process.GetProcessById(k);
                // When the recorded pid is still an updater it is the only result, and the full
                // scan is skipped.
                if (LooksLikeUpdater(p)) { list.Add(p); return list; }
                p.Dispose();
            }
            catch (Exception) { /* the file was stale: fall through to the scan */ }
        // With testHome, only copies under the folder that holds the updater's home.
        var home = Path.GetDirectoryName(paths.Home.TrimEnd('\\'));
        foreach (var p in Process.GetProcesses())
        {
            var keep = false;
            try
            {
                // Only the current session is searched, matching the Local names of the mutex and
                // the events.
                if (p.Id != me && p.SessionId == session && LooksLikeUpdater(p))
                {
                    var path = PathOf(p);
                    keep = path is not null && (!testHome || home is not null &&
                        Path.GetFullPath(path).StartsWith(home.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception) { /* exited meanwhile */ }
            // Every handle not returned is disposed here; the caller owns and disposes the ones
            // returned.
            if (keep) list.Add(p);
            else p.Dispose();
        }
        return list;
    }

    /// <summary>Processes whose main module is exactly this file (any copy).</summary>
    public static List<Process> Running(string exe)
    {
        var list = new List<Process>();
        var me = Process.GetCurrentProcess().Id;
        var target = Path.GetFullPath(exe);
        foreach (var p in Process.GetProcesses())
        {
            var keep = false;
            try { keep = p.Id != me && LooksLikeUpdater(p) && string.Equals(PathOf(p), target, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { /* exited meanwhile, or admin-only */ }
            if (keep) list.Add(p); else p.Dispose();
        }
        return list;
    }

    /// <summary>Close other updater copies so this one can finish the install,
    /// logging each one; every process handle is disposed.</summary>
    public static void Kill(IEnumerable<Process> ps, Action<string>? log)
    {
        foreach (var p in ps)
            try
            {
                if (!p.HasExited)
                {
                    log?.Invoke($"Closing the other updater (PID {p.Id}, {PathOf(p) ?? p.ProcessName}).");
                    p.Kill();
                    // Waits at most 5 s for each process to end, so one that hangs does not stop
                    // the others from being closed.
                    p.WaitForExit(5000);
                }
            }
            catch (Exception ex) { log?.Invoke($"Could not close PID {p.Id}: {ex.Message}"); }
            finally { p.Dispose(); }
    }
}
