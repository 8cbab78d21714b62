using System;
using System.IO;

namespace Lotr.Updater.Core.Model
{
    /// <summary>Writes a Windows shell shortcut (.lnk); the window layer supplies the COM one.</summary>
    public interface IShortcutWriter
    {
        /// <summary>Creates or replaces <paramref name="lnkPath"/>, starting <paramref name="targetExe"/> with <paramref name="arguments"/>.</summary>
        void Create(string lnkPath, string targetExe, string arguments, string description);
    }

    /// <summary>
    /// "Start with Windows": one shortcut in the user's Startup folder that starts the installed
    /// exe in the tray (<c>--minimized</c>). No registry Run key, no scheduled task, no service.
    /// </summary>
    public sealed class StartupRegistration
    {
        /// <summary>The shortcut's file name.</summary>
        public const string ShortcutName = "LotR MP Event Updater.lnk";

        /// <summary>What the start-up entry passes: start to the tray only.</summary>
        public const string Arguments = "--minimized";

        private readonly string _startupFolder;
        private readonly string _targetExe;
        private readonly IShortcutWriter _writer;

        /// <summary>The shortcut in <paramref name="startupFolder"/> to <paramref name="targetExe"/>, written by <paramref name="writer"/>.</summary>
        public StartupRegistration(string startupFolder, string targetExe, IShortcutWriter writer)
        {
            _startupFolder = startupFolder ?? "";
            _targetExe = targetExe;
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        /// <summary>The user's Startup folder (empty where the system has none).</summary>
        public static string UserStartupFolder => Environment.GetFolderPath(Environment.SpecialFolder.Startup);

        /// <summary>The one shortcut this registration owns.</summary>
        public string ShortcutPath => Path.Combine(_startupFolder, ShortcutName);

        /// <summary>True when the shortcut exists.</summary>
        public bool IsEnabled => _startupFolder.Length > 0 && File.Exists(ShortcutPath);

        /// <summary>
        /// Writes the shortcut. Throws <see cref="InvalidOperationException"/> when there is no Startup
        /// folder, no installed exe to start, or the shortcut did not appear (the writer reports no
        /// errors of its own).
        /// </summary>
        public void Enable()
        {
            if (_startupFolder.Length == 0) throw new InvalidOperationException("This system has no Startup folder.");
            // A shortcut to a missing exe would show an error at every sign-in.
            if (string.IsNullOrEmpty(_targetExe) || !File.Exists(_targetExe))
                throw new InvalidOperationException("The updater is not installed at " + _targetExe + ", so there is nothing to start with Windows.");
            Directory.CreateDirectory(_startupFolder);
            _writer.Create(ShortcutPath, _targetExe, Arguments, "Starts the LotR MP Event updater in the tray when you sign in");
            if (!File.Exists(ShortcutPath)) throw new InvalidOperationException("The shortcut " + ShortcutPath + " could not be written.");
        }

        /// <summary>Deletes the shortcut when it is there.</summary>
        public void Disable()
        {
            if (IsEnabled) File.Delete(ShortcutPath);
        }
    }
}
