using System.Collections.Generic;
using System.Linq;

namespace Lotr.Updater.Core.Game
{
    /// <summary>A running process, by name and id.</summary>
    public sealed class RunningProcessInfo
    {
        /// <summary>The process name.</summary>
        public string Name { get; set; }

        /// <summary>The process id.</summary>
        public int Pid { get; set; }

        // One text for every refusal while the game runs: the plan, the install and the launcher list.
        internal static string GameRunningText(IReadOnlyList<RunningProcessInfo> running)
            => "Bannerlord is running (" + string.Join(", ", running.Select(r => r.Name).Distinct()) + "). Close the game and its launcher first.";
    }

    /// <summary>Tells whether Bannerlord or its launcher is running.</summary>
    public interface IProcessProbe
    {
        /// <summary>The game's processes now running; empty when none.</summary>
        IReadOnlyList<RunningProcessInfo> RunningGameProcesses();
    }

    /// <summary>Names what has a path open, for "a file is in use" messages.</summary>
    public interface ILockingProcessFinder
    {
        /// <summary>The processes holding any of <paramref name="paths"/>; empty when nobody does or the lookup failed.</summary>
        IReadOnlyList<RunningProcessInfo> WhoLocks(IReadOnlyList<string> paths);
    }
}
