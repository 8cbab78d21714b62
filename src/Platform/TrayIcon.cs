/*
 * Wraps a WinForms notification-area icon whose menu items, double-click and balloon click call
 * back into actions the caller supplies. The icon starts hidden; the caller toggles Visible, and
 * Notify shows a balloon only while it is visible. Dispose hides the icon before releasing it and
 * its menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lotr.Updater.Platform;

/// <summary>
/// Notification-area icon that keeps the updater reachable after its window closes: open it,
/// check for updates now, or exit; balloon notifications when the icon is visible.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(string exePath, Action open, Action check, Action exit)
    {
        Icon? icon = null;
        // If the icon cannot be read from the exe, the failure is swallowed and the generic
        // application icon is used instead.
        try
        {
            icon = Icon.ExtractAssociatedIcon(exePath);
        }
        catch (Exception)
        {
        }
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open LotR MP Event updater", null, (_, _) => open());
        menu.Items.Add("Check for updates now", null, (_, _) => check());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "LotR MP Event updater",
            ContextMenuStrip = menu,
            Visible = false,
        };
        _icon.DoubleClick += (_, _) => open();
        _icon.BalloonTipClicked += (_, _) => open();
    }

    public bool Visible
    {
        get => _icon.Visible;
        set => _icon.Visible = value;
    }

    public void Notify(string title, string text)
    {
        // While the icon is hidden, the notification is dropped, not queued.
        if (!_icon.Visible)
        {
            return;
        }
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.BalloonTipIcon = ToolTipIcon.Info;
        _icon.ShowBalloonTip(8000);
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area before it is disposed.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
