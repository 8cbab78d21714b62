using System;
using System.IO;
using Lotr.Updater.Core.IO;

namespace Lotr.Updater.Core.Model
{
    /// <summary>The player's settings and what the updater remembers between starts, saved as JSON.</summary>
    public sealed class UpdaterState
    {
        /// <summary>"stable" or "beta"; any other value reads as stable.</summary>
        public string Channel { get; set; } = "stable";

        /// <summary>Download an update in the background before the player asks.</summary>
        public bool PreDownload { get; set; } = true;

        /// <summary>When the background pre-download of <see cref="PendingReleaseId"/> may start (UTC).</summary>
        public DateTime? PreDownloadDueUtc { get; set; }

        /// <summary>Tick the mods in the launcher's LauncherData.xml after each update.</summary>
        public bool AutoTickLauncherMods { get; set; }

        /// <summary>An updater version seen not to start; it is never offered again.</summary>
        public string SkippedUpdaterVersion { get; set; }

        /// <summary>The release installed last, or null when none is recorded.</summary>
        public string InstalledReleaseId { get; set; }

        /// <summary>The release the last check offered and that is not installed yet.</summary>
        public string PendingReleaseId { get; set; }

        /// <summary>An older release the player agreed to go back to.</summary>
        public string AcceptedRollbackId { get; set; }

        /// <summary>The game folder the player picked in Settings; it is looked at first at the next start.</summary>
        public string GameFolder { get; set; }

        /// <summary>Reads the state; a missing or unreadable file gives the defaults.</summary>
        public static UpdaterState Load(string file) => JsonFile.Read<UpdaterState>(file) ?? new UpdaterState();

        /// <summary>Writes the state; throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.</summary>
        public void Save(string file) => JsonFile.Write(file, this);
    }
}
