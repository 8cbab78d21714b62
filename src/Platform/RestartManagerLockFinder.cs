/*
 * Asks the Windows Restart Manager which processes hold the given files open, and returns each
 * one's name and process id. WhoLocks opens a session, registers the paths, sizes the process list
 * with one RmGetList call and fills it with a second. Any failing step ends the lookup with the
 * list as it stands.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lotr.Updater.Core.Game;

namespace Lotr.Updater.Platform;

// Names what has a path open. A Restart Manager session names the process holding each path
// open, which is exactly the question the updater has when an install says a file is in use.
public sealed class RestartManagerLockFinder : ILockingProcessFinder
{
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

    private const int ERROR_MORE_DATA = 234;

    public IReadOnlyList<RunningProcessInfo> WhoLocks(IReadOnlyList<string> paths)
    {
        var found = new List<RunningProcessInfo>();
        var session = Guid.NewGuid().ToString();
        // If no session starts, there is nothing to end, so this returns before the try whose
        // finally would end it.
        if (RmStartSession(out uint handle, 0, session) != 0) return found;
        try
        {
            var files = new string[paths.Count];
            for (int i = 0; i < paths.Count; i++) files[i] = paths[i];
            if (RmRegisterResources(handle, (uint)files.Length, files, 0, null, 0, null) != 0) return found;

            uint needed = 0, count = 0, reboot = 0;
            // This call passes an empty buffer only to learn the count. ERROR_MORE_DATA with
            // needed set means processes hold the files; 0 means none do, and that or a zero count
            // gives an empty list.
            if (RmGetList(handle, out needed, ref count, null, ref reboot) != ERROR_MORE_DATA || needed == 0)
                return found;

            var info = new RM_PROCESS_INFO[needed];
            // count is the buffer's capacity going in and the number of entries written coming
            // out. If more processes appeared since the first call, this call does not return 0
            // and the list stays empty.
            count = needed;
            if (RmGetList(handle, out needed, ref count, info, ref reboot) == 0)
            {
                for (int i = 0; i < count; i++)
                    found.Add(new RunningProcessInfo
                    {
                        Name = string.IsNullOrEmpty(info[i].strAppName) ? "PID " + info[i].Process.dwProcessId : info[i].strAppName,
                        Pid = info[i].Process.dwProcessId
                    });
            }
        }
        catch (Exception) { /* a named lock is a nicety; falling back to the generic message is fine */ }
        finally
        {
            // Ends the session on every path through the try, including early returns and caught
            // exceptions.
            RmEndSession(handle);
        }
        return found;
    }

    /// <summary>
    /// Field order and Unicode layout match the native structs because the marshaller copies the
    /// fields by position; 256 and 64 are fixed character buffer sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }
}
