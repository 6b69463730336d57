using System;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalsaVik.Ui;

/// Calls attention to a window. A chat line or a consent question can go unseen for minutes
/// while an operator waits on the other side, so an answer needs a signal that is
/// hard to miss without destroying what the user is doing: this flashes only
/// while the window is in the background and never raises it or moves focus,
/// so it is safe outside a text-input context.
public static class Attention
{
    /// <summary>
    /// FlashCaption and FlashTray together flash both the title bar and the taskbar button.
    /// </summary>
    private const uint FlashCaption = 0x1;
    private const uint FlashTray = 0x2;
    /// <summary>
    /// 12 sets two flag bits at once: keep flashing until the window comes to the foreground, so
    /// Count is not needed.
    /// </summary>
    private const uint FlashUntilForeground = 12;

    /// <summary>
    /// Field order and sequential layout must match the native FLASHWINFO struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public static bool IsForeground(Form form) =>
        form.IsHandleCreated && form.Visible
        && form.WindowState != FormWindowState.Minimized
        && GetForegroundWindow() == form.Handle;

    /// True when the window was not already in front and was asked for.
    public static bool Request(Form form)
    {
        // A minimized window is treated as background, so it is flashed too.
        if (!form.IsHandleCreated || IsForeground(form)) return false;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = form.Handle,
            Flags = FlashCaption | FlashTray | FlashUntilForeground,
            Count = 0,
            Timeout = 0,
        };
        FlashWindowEx(ref info);
        // The sound plays once per call, while the flashing continues.
        SystemSounds.Asterisk.Play();
        return true;
    }
}
