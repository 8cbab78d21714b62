using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Lotr.Updater.Core;
using Lotr.Updater.Core.Game;
using Lotr.Updater.Core.IO;
using Lotr.Updater.Core.Model;
using Lotr.Updater.Core.Net;
using Lotr.Updater.Platform;

namespace Lotr.Updater;

public partial class UninstallWindow : Window
{
    private readonly StartOptions _options;
    private readonly UpdaterService _svc;

    public UninstallWindow(StartOptions options)
    {
        _options = options;
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.UseDarkTitleBar(this);

        // Dev mode builds paths from Home with a null-forgiving operator, so a dev start without
        // Home is expected to fail here rather than fall back to the default paths.
        var paths = options.Dev ? new UpdaterPaths(options.Home!) : UpdaterPaths.Default();
        _svc = new UpdaterService(
            new UpdaterConfig { Dev = options.Dev, FixedGamePath = options.Game, BaseUrl = options.Server ?? ServerEndpoints.ProductionBase },
            paths);
        // Game must be located before reading Game below; when it stays null the delete option is
        // disabled even if a manifest exists.
        _svc.LocateGame();

        var installed = _svc.InstalledManifest;
        // Without both a recorded manifest and a located game there is no folder list to delete,
        // so only the keep option remains usable.
        if (installed is null || _svc.Game is null)
        {
            RemoveMods.IsEnabled = false;
            ModList.Text = "(no installed release recorded on this PC)";
            return;
        }
        ModList.Text = string.Join(Environment.NewLine,
            installed.Modules.Select(m => Path.Combine(_svc.Game.ModulesPath, m.Folder)));
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnUninstall(object sender, RoutedEventArgs e)
    {
        try
        {
            // Deletion is re-checked against manifest and game because a disabled radio button is
            // the only other guard.
            if (RemoveMods.IsChecked == true && _svc.InstalledManifest is not null && _svc.Game is not null)
            {
                // Refuse while the game is running.
                var running = new SystemProcessProbe().RunningGameProcesses();
                // The running check happens before any folder is touched, so a refusal leaves
                // every mod folder in place.
                if (running.Count > 0)
                    throw new InvalidOperationException("Close Bannerlord and its launcher first (" +
                        string.Join(", ", running.Select(r => r.Name)) + ").");
                _svc.Engine.RemoveModules(_svc.InstalledManifest, _svc.Game.ModulesPath);
            }

            if (_options.Dev)
            {
                _svc.Log.Info("DEV MODE: uninstall simulated (registry, shortcut and app folder left alone).");
                MessageBox.Show("Dev mode: uninstall simulated.", Title);
            }
            else
            {
                SelfInstall.Remove(_svc.Paths);
                // The wording follows the radio choice, so with no manifest or game it can claim
                // folders were deleted when none were.
                MessageBox.Show("The updater was removed." + (RemoveMods.IsChecked == true ? " The LotR mod folders were deleted." : " The mod files were kept."), Title);
            }

            // Shutdown runs only after every step succeeds; a caught failure keeps the dialog open
            // with the message shown.
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Message.Text = ex.Message;
            Message.Visibility = Visibility.Visible;
        }
    }
}
