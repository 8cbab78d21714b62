using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Platform;

// Writes shortcuts through the same COM shell link that SelfInstall uses.
public sealed class ComShortcutWriter : IShortcutWriter
{
    /// <summary>
    /// Adapts the static helper to IShortcutWriter, so failures are swallowed the same way.
    /// </summary>
    public void Create(string lnkPath, string targetExe, string arguments, string description) =>
        SelfInstall.CreateShortcut(lnkPath, targetExe, arguments, description);
}
