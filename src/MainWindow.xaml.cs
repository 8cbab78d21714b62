using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Lotr.Updater.ViewModels;

namespace Lotr.Updater;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly StartOptions _options;
    private Platform.TrayIcon? _tray;
    private bool _started;
    private bool _exiting;
    private bool _toldAboutTray;
    private DispatcherTimer? _frameTimer;
    private int _frame;

    // Film strip: a frame every 200 ms from tour start.
    private bool Filming => _frameTimer is not null;

    private void StartFrames(string dir)
    {
        // Frames go to a subfolder so they never mix with the named page shots.
        var frames = Path.Combine(dir, "frames");
        Directory.CreateDirectory(frames);
        // The counter is formatted with five digits, so 00000.png to 99999.png sort in recording
        // order; at 200 ms apiece that is a little over five and a half hours.
        _frameTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
            (_, _) => Save(Path.Combine(frames, (_frame++).ToString("D5") + ".png")), Dispatcher);
        _frameTimer.Start();
    }

    public MainWindow(StartOptions options)
    {
        _options = options;
        InitializeComponent();
        _vm = new MainViewModel(options);
        DataContext = _vm;
        // Keeps the newest log line in view each time one is appended.
        _vm.LogAppended += () => LiveLog.ScrollToEnd();
        _vm.TrayNotification += (t, m) => _tray?.Notify(t, m);
        _vm.RestartRequested += ExitForRestart;
        // Start-up traces go to the same log as the service from here on.
        Platform.StartupGuard.UseLog(_vm.Service.Log);
        Platform.StartupGuard.Trace("window constructed");

        // Native title bar follows the dark UI instead of Windows colours.
        // SourceInitialized is the first point with a valid HWND.
        SourceInitialized += (_, _) =>
        {
            Platform.StartupGuard.Trace("SourceInitialized");
            Platform.WindowChrome.UseDarkTitleBar(this);
            FitToScreen();
        };

        // The render watchdog is armed once the window is visible; the first
        // rendered frame is reported to it.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Platform.StartupGuard.ArmRenderWatchdog();
        };
        ContentRendered += (_, _) =>
        {
            Platform.StartupGuard.Rendered();
        };

        Loaded += async (_, _) =>
        {
            Platform.StartupGuard.Trace("Loaded");
            // BeginAsync ignores a second call, so a later Loaded, or StartInTray having already
            // started the work, does not start it twice.
            await BeginAsync();
            if (_options.TourDir is not null) await TourAsync(_options.TourDir);
        };
        SizeChanged += (_, _) => FitBanner();
        Closing += OnClosing;
        Closed += (_, _) => _tray?.Dispose();
    }

    /// <summary>Keep the minimum and the current size within what the monitor's
    /// working area can show.</summary>
    private void FitToScreen()
    {
        var area = SystemParameters.WorkArea; // excludes the taskbar
        // A zero-sized work area would shrink the window to nothing, so the sizes are left as they
        // are.
        if (area.Width < 1 || area.Height < 1) return;
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        if (Width > area.Width) Width = area.Width;
        if (Height > area.Height) Height = area.Height;
    }

    /// <summary>The crest lives in a header band; when the window is too short for
    /// both, the crest steps aside rather than the text being pushed down.</summary>
    private void FitBanner()
    {
        // Below 600 pixels of height the crest is hidden and the top margin drops from 22 to 16.
        var tooShort = ActualHeight < 600;
        BannerCrest.Visibility = tooShort ? Visibility.Collapsed : Visibility.Visible;
        BannerBody.Margin = new Thickness(16, tooShort ? 16 : 22, 16, 78);
    }

    private async Task BeginAsync()
    {
        if (_started) return;
        // Set before the first await, so a call arriving during StartAsync returns at once.
        _started = true;
        await _vm.StartAsync();
        // Not awaited: the scans load in the background while start-up returns.
        _vm.LoadScansAsync();
    }

    /// <summary>
    /// Start-up for a copy launched minimized.
    /// The window stays hidden, the notification-area icon goes up, and the start runs behind it.
    /// </summary>
    public void StartInTray()
    {
        ShowTray();
        _ = BeginAsync();
    }

    /// <summary>Bring the window back from the notification area.</summary>
    public void ShowFromTray()
    {
        // The icon is hidden once the window is back, so only one of the two shows at a time.
        if (_tray is not null) _tray.Visible = false;
        _vm.InTray = false;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowTray()
    {
        // One tray icon per window; later calls only make it visible again.
        if (_tray is null)
        {
            _tray = new Platform.TrayIcon(Program.ExePath,
                open: () => Dispatcher.BeginInvoke(ShowFromTray),
                check: () => Dispatcher.BeginInvoke(() => _vm.CheckAsync(userAsked: false)),
                exit: () => Dispatcher.BeginInvoke(ExitFromTray));
        }
        _tray.Visible = true;
        _vm.InTray = true;
    }

    /// <summary>False while work is running: the other copy waits.</summary>
    public bool CanExitForTakeOver => !_vm.Busy;

    /// <summary>
    /// Close for real, past the hide-to-tray rule, and end the app.
    /// </summary>
    public void ExitForRestart()
    {
        // Set before Close so OnClosing lets the close through instead of hiding to the tray.
        _exiting = true;
        Close();
        Application.Current.Shutdown();
    }

    private void ExitFromTray()
    {
        _exiting = true;
        Close();
        // A window that was never loaded, as after a tray-only start, may not end the app by
        // closing, so the app is shut down here.
        if (!IsLoaded) Application.Current.Shutdown();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Hide to the notification area only when the app starts with Windows
        // and nothing is running.
        if (_exiting || _options.TourDir is not null || !_vm.StartWithWindows || _vm.Busy) return;
        e.Cancel = true;
        Hide();
        ShowTray();
        // The balloon explaining the tray is shown only once per run.
        if (!_toldAboutTray)
        {
            _toldAboutTray = true;
            _tray!.Notify("Still running in the notification area",
                "It downloads mod updates in advance. Right-click the icon › Exit to close it, or turn off \"Start with Windows\" in Settings.");
        }
    }

    private async Task TourAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        if (Environment.GetEnvironmentVariable("LOTR_TOUR_FRAMES") == "1") StartFrames(dir);
        if (Environment.GetEnvironmentVariable("LOTR_TOUR_ONLY") == "home")
        {
            await HomeSizesAsync(dir); Close(); return;
        }
        await Shot(dir, "01-home-update-available");

        _vm.ReviewCommand.Execute(null);
        await Shot(dir, "02-plan");

        var install = _vm.InstallAsync();
        // While filming, give the download time to show.
        if (Filming) await Task.Delay(2500);
        await Shot(dir, "03-progress-downloading");
        // The install was started before the shot so the shot catches it mid-way; it is awaited
        // only now.
        await install;

        _vm.Page = Page.Progress;
        await Shot(dir, "04-progress-done");

        _vm.Page = Page.Home;
        await Shot(dir, "05-home-ready");

        // The size is restored after the smallest-window shot so the later pages are shot at the
        // usual size.
        var width = Width; var height = Height;
        Width = MinWidth; Height = MinHeight;
        await Shot(dir, "05a-home-ready-smallest-window");
        Width = width; Height = height;

        _vm.Page = Page.News;
        await Shot(dir, "05b-news");

        _vm.Page = Page.Home;
        _vm.TickLauncherModsCommand.Execute(null);
        await Task.Delay(1500);
        await Shot(dir, "05c-home-ticked");

        _vm.UpdaterUpdateText = "A new version of this updater (0.3.1) is ready. It installs itself as soon as nothing is running.";
        await Shot(dir, "05d-home-updater-banner");
        _vm.UpdaterUpdateText = null;

        // Edit a file by hand, then verify.
        var anyFile = Directory.GetFiles(Path.Combine(_vm.Service.Game.ModulesPath, "LotRMPEvent"), "*.xml", SearchOption.AllDirectories)
            .FirstOrDefault(f => !f.EndsWith("SubModule.xml"));
        if (anyFile is not null)
        {
            File.AppendAllText(anyFile, "<!-- edited by hand -->");
            // Also mark the file as downloaded from the internet.
            var cmd = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/c echo [ZoneTransfer]>\"{anyFile}:Zone.Identifier\"")
            { CreateNoWindow = true, UseShellExecute = false };
            // The wait is capped at 5 s so a stuck shell cannot hold up the tour.
            System.Diagnostics.Process.Start(cmd)?.WaitForExit(5000);
        }
        _vm.Page = Page.Verify;
        await _vm.VerifyAsync();
        await Shot(dir, "06-verify");

        _vm.RepairCommand.Execute(null);
        await Shot(dir, "07-plan-repair");

        _vm.Page = Page.Support;
        await _vm.SendSupportAsync();
        await Shot(dir, "08-support");

        _vm.Page = Page.Settings;
        await Shot(dir, "09-settings");

        await _vm.LoadScansAsync();
        _vm.Page = Page.About;
        await Shot(dir, "10-about");

        _frameTimer?.Stop();
        Close();
    }

    /// <summary>Home at the window sizes a 1366x768 laptop gives it at 125% and 150%
    /// scaling, then Settings.</summary>
    private async Task HomeSizesAsync(string dir)
    {
        await Shot(dir, "home");
        if (Environment.GetEnvironmentVariable("LOTR_TOUR_CLICK") == "1")
        {
            _vm.SealCommand.Execute(null);
            await Task.Delay(500);
            // Waits up to 120 × 250 ms = 30 s for the work started by the click to finish.
            for (int i = 0; i < 120 && _vm.Busy; i++) await Task.Delay(250);
            await Shot(dir, "after-click");
            _vm.Page = Page.Home;
            await Shot(dir, "home-after-click");
        }

        // The minimum is lowered first, or the smaller sizes below would be clamped to it.
        MinWidth = 800; MinHeight = 400;
        Width = 1093; Height = 576; // 1366x768 working area at 125%, default window
        await Shot(dir, "home-1366-125pc");
        Width = 910; Height = 480;  // 1366x768 working area at 150%, default window
        await Shot(dir, "home-1366-150pc");

        Width = 1060; Height = 700;
        _vm.Page = Page.Settings;
        await Shot(dir, "settings");
    }

    private async Task Shot(string dir, string name)
    {
        // While filming, each page is held for 3 s so the frames show it; otherwise 250 ms lets
        // the page settle.
        await Task.Delay(Filming ? 3000 : 250);
        // Waiting for ApplicationIdle lets layout and rendering finish before the capture.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Save(Path.Combine(dir, name + ".png"));
    }

    private void Save(string path)
    {
        UpdateLayout();
        var visual = (FrameworkElement)Content;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The bitmap is sized in device pixels: at 150% scaling (DpiScaleX 1.5) an 800-unit-wide
        // window makes a 1200-pixel image.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(visual.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(visual.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
}
