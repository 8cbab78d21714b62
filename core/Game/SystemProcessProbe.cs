using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lotr.Updater.Core.Game
{
    /// <summary>Bannerlord and its launcher, found in the system's process list.</summary>
    public sealed class SystemProcessProbe : IProcessProbe
    {
        // The game's own exe and the official launcher's, without ".exe".
        private static readonly string[] Names =
        {
            "Bannerlord", "Bannerlord.Native", "Bannerlord.BE", "TaleWorlds.MountAndBlade.Launcher",
        };

        /// <summary>The game's processes now running.</summary>
        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses()
        {
            var found = new List<RunningProcessInfo>();
            foreach (var name in Names)
            {
                Process[] ps;
                try { ps = Process.GetProcessesByName(name); }
                catch (InvalidOperationException) { continue; }
                foreach (var p in ps)
                    using (p) found.Add(new RunningProcessInfo { Name = p.ProcessName, Pid = p.Id });
            }
            return found;
        }
    }
}
