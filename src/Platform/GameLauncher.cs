using System;
using System.Diagnostics;
using System.IO;
using Lotr.Updater.Core.Game;
using LotR.GameDetection;

namespace Lotr.Updater.Platform;

public static class GameLauncher
{
    // Steam and Epic run the game through their launcher, so the updater hands off to the
    // store's launch link. Other installs start the game's own launcher, or the game itself.
    public static string Describe(GameTarget g)
    {
        if (g == null) return null;
        switch (g.Store)
        {
            // Store installs go through a protocol link; the shell resolves it, so no file path is
            // checked.
            case GameStore.Steam: return "steam://rungameid/261550";
            case GameStore.Epic:  return "com.epicgames.launcher://apps/Chickadee?action=launch&silent=true";
            case GameStore.Xbox:  return Path.Combine(g.Root, "bin", "Gaming.Desktop.x64_Shipping_Client", "Launcher.Native.exe");
            // Without a store, the game's own launcher wins when present; otherwise the game exe
            // in its bin folder, defaulting to Win64_Shipping_Client.
            default:              return LauncherIn(g) ?? Path.Combine(g.Root, "bin",
                                      g.BinFolderName ?? "Win64_Shipping_Client", "Bannerlord.exe");
        }
    }

    public static void Launch(GameTarget g)
    {
        var target = Describe(g);
        // Only a null target is refused; a file path that does not exist still reaches
        // Process.Start and fails there.
        if (target == null) throw new InvalidOperationException("Bannerlord was not found.");
        // Shell execute is required so protocol links open their registered handler.
        var psi = new ProcessStartInfo(target) { UseShellExecute = true };
        // Only real files get a working directory; a protocol link has none.
        if (File.Exists(target)) psi.WorkingDirectory = Path.GetDirectoryName(target);
        Process.Start(psi)?.Dispose();
    }

    // The game's launcher, when the install carries it.
    private static string LauncherIn(GameTarget g)
    {
        var launcher = Path.Combine(g.Root, "bin", "Win64_Shipping_Client", "TaleWorlds.MountAndBlade.Launcher.exe");
        return File.Exists(launcher) ? launcher : null;
    }
}
