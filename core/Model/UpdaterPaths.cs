using System;
using System.IO;

namespace Lotr.Updater.Core.Model
{
    /// <summary>
    /// Where the updater keeps its own things: the installed exe, the download cache, logs,
    /// settings and the one backup. Everything lives under <see cref="Home"/>.
    /// </summary>
    public sealed class UpdaterPaths
    {
        /// <summary>The name of the data folder; <c>SelfInstall.Remove</c> refuses any other.</summary>
        public const string FolderName = "LotRMPUpdater";

        /// <summary>The exe's file name, which peers are recognised by.</summary>
        public const string ExeName = "LotRMPUpdater.exe";

        // As Windows compares paths: full form, any case.
        internal static bool SamePath(string a, string b)
            => !string.IsNullOrEmpty(a) && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        /// <summary>A data root at <paramref name="home"/> (the dev <c>--home</c>, or the default).</summary>
        public UpdaterPaths(string home)
        {
            if (string.IsNullOrEmpty(home)) throw new ArgumentException("A home folder is needed.", nameof(home));
            Home = Path.GetFullPath(home);
        }

        /// <summary>
        /// The release paths: the user's local application data folder <c>LotRMPUpdater</c>.
        /// <c>LOTR_UPDATER_HOME</c>, when set, replaces it (a sandbox home for tests and agents).
        /// </summary>
        public static UpdaterPaths Default()
        {
            var sandbox = Environment.GetEnvironmentVariable("LOTR_UPDATER_HOME");
            if (!string.IsNullOrEmpty(sandbox)) return new UpdaterPaths(sandbox);
            return new UpdaterPaths(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName));
        }

        /// <summary>The data root.</summary>
        public string Home { get; }

        /// <summary>The updater's log files.</summary>
        public string LogDir => Path.Combine(Home, "logs");

        /// <summary>The folder of the one installed copy of the exe.</summary>
        public string AppDir => Path.Combine(Home, "app");

        /// <summary>The one installed copy of the exe.</summary>
        public string InstalledExe => Path.Combine(AppDir, ExeName);

        /// <summary>The copy parked beside the installed exe after a self-update, for a rollback.</summary>
        public string PreviousExe => Path.Combine(AppDir, "LotRMPUpdater.previous.exe");

        /// <summary>The settings file (<see cref="UpdaterState"/>).</summary>
        public string StateFile => Path.Combine(Home, "state.json");

        /// <summary>The one backup of the files the last install replaced.</summary>
        public string BackupRoot => Path.Combine(Home, "backup");

        /// <summary>Where the updater's own update is downloaded and staged.</summary>
        public string UpdateDir => Path.Combine(Home, "update");

        /// <summary>The download cache: pieces already fetched, so a cancelled download continues.</summary>
        public string CacheDir => Path.Combine(Home, "cache");
    }
}
