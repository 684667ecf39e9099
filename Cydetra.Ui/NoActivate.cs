/*
 * Adds Win32 extended styles to a WPF window once its native handle exists: the tool-window style
 * always, and the no-activate style only when asked for. Apply only subscribes to
 * SourceInitialized, so it must be called before the window is first shown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Cydetra.Ui;

/// <summary>
/// Окно не попадает в Alt+Tab и, если нужно, не забирает фокус у игры.
/// </summary>
internal static class NoActivate
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public static void Apply(Window w, bool noActivate = true)
    {
        w.SourceInitialized += (_, _) =>
        {
            // The native handle exists only from SourceInitialized on; before that, Handle is
            // zero.
            var h = new WindowInteropHelper(w).Handle;
            // Reads the current extended style and ORs the new bits in, so styles WPF already set
            // are kept.
            int ex = GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
            if (noActivate) ex |= WS_EX_NOACTIVATE;
            SetWindowLong(h, GWL_EXSTYLE, ex);
        };
    }
}
