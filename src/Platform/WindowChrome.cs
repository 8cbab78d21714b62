using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lotr.Updater.Platform;

// Dark title bar, drawn by DWM through window attributes.
public static class WindowChrome
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void UseDarkTitleBar(Window w)
    {
        try
        {
            // The handle exists only after the window is sourced, so this must run once it is
            // shown or initialized.
            var hwnd = new WindowInteropHelper(w).Handle;
            int dark = 1;
            // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (Win 10 1903+); 19 is the pre-1903 value.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            // 35 = DWMWA_CAPTION_COLOR (0x00BBGGRR), Windows 11; harmless no-op elsewhere.
            int captionRgb = 0x080A0B; // #0B0A08
            DwmSetWindowAttribute(hwnd, 35, ref captionRgb, sizeof(int));
        }
        catch (Exception) { /* a missing title-bar tint is never worth a crash */ }
    }
}
