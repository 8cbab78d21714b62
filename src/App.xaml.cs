/*
 * Starts the updater's WPF app from parsed start options: a start-up error is shown and ends the
 * app with exit code 2, an uninstall request opens only the uninstall window, and otherwise the
 * main window is built. When a single-instance channel is given, it listens for a second copy's
 * requests. A show request is answered with Ack. An exit request gets Bye and an exit only when
 * the window allows a take-over. Unhandled UI-thread exceptions are marked handled: before
 * start-up is ready they end the app with code 1, and afterwards they are logged and reported with
 * a hint for access or disk-space faults.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Lotr.Updater.Core.Install;
using Lotr.Updater.Platform;
using Lotr.Updater.ViewModels;

namespace Lotr.Updater;

public partial class App : Application
{
    private readonly StartOptions _options;
    private readonly SingleInstance? _instance;

    public App(StartOptions options, SingleInstance? instance = null)
    {
        _options = options;
        _instance = instance;
        // Subscribed here, before OnStartup runs, so that faults during start-up also reach
        // OnUnhandled.
        DispatcherUnhandledException += OnUnhandled;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupGuard.Trace("OnStartup");
        base.OnStartup(e);

        if (_options.Error is not null)
        {
            MessageBox.Show(_options.Error, "LotR MP Event updater", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }
        if (_options.Uninstall)
        {
            var un = new UninstallWindow(_options);
            MainWindow = un;
            un.Show();
            // This path never calls Listen, so an uninstalling copy answers no show or exit
            // request.
            return;
        }

        var window = new MainWindow(_options);
        MainWindow = window;
        StartupGuard.Trace("main window created");

        // A second copy wants this window: show it, or step back for the other
        // copy while nothing is running here.
        _instance?.Listen(
            onShow: () => Dispatcher.BeginInvoke(() => { window.ShowFromTray(); _instance.Ack(); }),
            onExit: () => Dispatcher.BeginInvoke(() =>
            {
                // Runs on the UI thread through BeginInvoke because Listen calls back from its own
                // background thread; while work runs, this copy stays and answers Ack instead of
                // Bye.
                if (window.CanExitForTakeOver)
                {
                    StartupGuard.Trace("a newer updater takes over: exiting");
                    // Bye is set before the window closes, so the asking copy gets its answer
                    // while this one is still alive.
                    _instance.Bye();
                    window.ExitForRestart();
                }
                else
                {
                    window.ShowFromTray();
                    _instance.Ack();
                }
            }));

        // A tour directory always gets a visible window, even when Minimized is set.
        if (_options.Minimized && _options.TourDir is null)
        {
            window.StartInTray();
            // The tray icon is up by now; once the loop is idle, start-up is done.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                () => StartupGuard.MarkReady("tray icon up"));
        }
        else
        {
            window.Show();
        }
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the dispatcher running; the fatal branch then ends the app
        // itself with Shutdown(1).
        e.Handled = true;

        // A fault before start-up is done is fatal: report it and stop.
        if (!StartupGuard.Ready)
        {
            var log = StartupGuard.WriteCrashReport(e.Exception, "start-up (UI thread)");
            StartupGuard.ShowFatal(log);
            Shutdown(1);
            return;
        }

        StartupGuard.WriteCrashReport(e.Exception, "the UI thread (the app carries on)");
        var kind = PlayerErrors.Classify(e.Exception);
        // Any other ProblemKind adds no hint, so the message goes straight from the first sentence
        // to the reassurance.
        var hint = kind switch
        {
            ProblemKind.AccessDenied => " Windows refused access to a file; check that the folder is not read-only.",
            ProblemKind.DiskFull     => " Your disk looks full: free some space.",
            _                        => "",
        };
        MessageBox.Show("Something unexpected happened in the updater." + hint +
                        "\n\nNothing was half-installed: an interrupted update is undone the next " +
                        "time the app starts. The details were saved; you can send them to the team " +
                        "from the Support page.",
                        "LotR MP Event updater", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
