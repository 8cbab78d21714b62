using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace Lotr.Updater.Core.Game
{
    /// <summary>Bannerlord and its launcher, found in the system's process list.</summary>
    public sealed class SystemProcessProbe : IProcessProbe
    {
        // The game's own exe, its BattlEye start-up exe, the official launcher and the Xbox build's native
        // launcher, without ".exe". Any of them may hold module files open or rewrite LauncherData.xml on exit.
        private static readonly string[] Names =
        {
            "Bannerlord", "Bannerlord.Native", "Bannerlord_BE", "Bannerlord.BE",
            "TaleWorlds.MountAndBlade.Launcher", "TaleWorlds.MountAndBlade.Launcher.Singleplayer",
        };

        // A name other programs use too: it counts only when its exe lies in a Bannerlord folder.
        private const string XboxLauncher = "Launcher.Native";

        /// <summary>The game's processes now running.</summary>
        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses()
        {
            var found = new List<RunningProcessInfo>();
            foreach (var name in Names)
                foreach (var p in ByName(name))
                    using (p) found.Add(new RunningProcessInfo { Name = p.ProcessName, Pid = p.Id });
            foreach (var p in ByName(XboxLauncher))
                using (p)
                    if (InBannerlordFolder(p)) found.Add(new RunningProcessInfo { Name = p.ProcessName, Pid = p.Id });
            return found;
        }

        private static Process[] ByName(string name)
        {
            try { return Process.GetProcessesByName(name); }
            catch (InvalidOperationException) { return new Process[0]; }
        }

        private static bool InBannerlordFolder(Process p)
        {
            try { return (p.MainModule?.FileName ?? "").IndexOf("Bannerlord", StringComparison.OrdinalIgnoreCase) >= 0; }
            // A path we may not read (another user's or an elevated process) counts as the game: a false
            // "close the game" beats writing while it runs.
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is NotSupportedException || ex is UnauthorizedAccessException) { return true; }
        }
    }
}
