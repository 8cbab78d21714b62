using System.Collections.Generic;

namespace Lotr.Updater.Core.Game
{
    /// <summary>One of our modules as the launcher's list names it.</summary>
    public sealed class LauncherModule
    {
        /// <summary>A module with the launcher id <paramref name="id"/> (its SubModule.xml id).</summary>
        internal LauncherModule(string id, string name, string version)
        {
            Id = id;
            Name = string.IsNullOrEmpty(name) ? id : name;
            Version = version;
        }

        /// <summary>The module's id, as in the launcher's <c>&lt;Id&gt;</c>.</summary>
        public string Id { get; }

        /// <summary>The player-facing name.</summary>
        internal string Name { get; }

        /// <summary>The module's version, written as the launcher's last known version of a new entry; may be null.</summary>
        internal string Version { get; }
    }

    /// <summary>What a look at, or a change of, the launcher's mod list came to.</summary>
    public enum LauncherSelectionOutcome
    {
        /// <summary>Our modules are ticked in the Multiplayer list, in the right order; nothing was written.</summary>
        AlreadyTicked,
        /// <summary>The file was changed (a tick or an undo).</summary>
        Changed,
        /// <summary>Our modules are not (all) ticked, or not in the right order.</summary>
        NotTicked,
        /// <summary>The launcher's file does not exist yet; the launcher writes it on its first start.</summary>
        NotFound,
        /// <summary>Nothing was written: Bannerlord or its launcher is running and would overwrite the list.</summary>
        GameRunning,
        /// <summary>Undo refused: the file changed after our tick, and putting the old one back would lose that.</summary>
        ChangedSince,
        /// <summary>The file could not be read or changed.</summary>
        Failed,
    }

    /// <summary>What to put back to undo one tick.</summary>
    public sealed class LauncherSelectionUndo
    {
        internal LauncherSelectionUndo(string filePath, byte[] previous, byte[] written, string backupPath)
        {
            FilePath = filePath;
            Previous = previous;
            Written = written;
            BackupPath = backupPath;
        }

        /// <summary>The launcher file that was changed.</summary>
        internal string FilePath { get; }

        /// <summary>The dated copy of the previous file kept beside it.</summary>
        internal string BackupPath { get; }

        internal byte[] Previous { get; }

        internal byte[] Written { get; }
    }

    /// <summary>The outcome of <see cref="LauncherSelection.Inspect"/>, <see cref="LauncherSelection.Apply"/> or <see cref="LauncherSelection.Undo"/>.</summary>
    public sealed class LauncherSelectionResult
    {
        /// <summary>What happened.</summary>
        public LauncherSelectionOutcome Outcome { get; set; }

        /// <summary>What to tell the player.</summary>
        public string Message { get; set; }

        /// <summary>Our modules are ticked now: they already were, or a tick changed the list (an undo unticks them).</summary>
        public bool Ok => Outcome == LauncherSelectionOutcome.AlreadyTicked || (Outcome == LauncherSelectionOutcome.Changed && Undo != null);

        /// <summary>Other entries of the Multiplayer list that look like ours (id starting with "LotR") but are not in the release; left as they are.</summary>
        public IReadOnlyList<string> OtherLotREntries { get; set; } = new string[0];

        /// <summary>How to undo a tick; set only when <see cref="LauncherSelection.Apply"/> really changed the file.</summary>
        public LauncherSelectionUndo Undo { get; set; }
    }
}
