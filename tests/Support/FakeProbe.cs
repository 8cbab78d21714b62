using System.Collections.Generic;
using Lotr.Updater.Core.Game;

namespace Lotr.Updater.Tests.Support
{
    /// <summary>The game's processes as a test sets them (none unless added).</summary>
    public sealed class FakeProbe : IProcessProbe
    {
        public List<RunningProcessInfo> Running { get; } = new List<RunningProcessInfo>();
        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses() => Running;
    }
}
