namespace CalsaVik.Ui;

using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;

/// Tracks whether the owner is at the keyboard, and whether the app is busy being modal,
/// so that an update does not restart itself out from under him.
public static class UserActivity
{
    public static readonly TimeSpan RestartIdle = TimeSpan.FromMinutes(2);

    static bool _installed;
    /// <summary>
    /// Idle time counts from when this type is first used, so a fresh start reads as recently
    /// active.
    /// </summary>
    static long _lastInput = Environment.TickCount64;
    const int WmKeyDown = 0x0100;
    const int WmSysKeyDown = 0x0104;
    const int WmLButtonDown = 0x0201;
    const int WmRButtonDown = 0x0204;
    const int WmMButtonDown = 0x0207;
    const int WmMouseWheel = 0x020A;
    const int WmNcLButtonDown = 0x00A1;
    const int WmNcRButtonDown = 0x00A4;

    delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    /// One filter on the message loop, for the whole process. Activity is anywhere in the
    /// app, so per-form handlers would miss anything from a window nobody is looking at.
    public static void Install()
    {
        if (_installed)
            return;

        _installed = true;
        // The filter is added to the calling thread's message loop, so call this on the UI thread.
        Application.AddMessageFilter(new InputFilter());
    }

    public static TimeSpan SinceLastInput
        => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(in _lastInput));

    /// Restart may proceed. It will not, while the owner is mid-gesture on some window, and
    /// it will not while a dialog is open anywhere in the app.
    public static bool QuietForRestart
        => SinceLastInput >= RestartIdle && !DialogOpen;

    public static bool DialogOpen
    {
        get
        {
            // a visible modal form of ours is enough to tell
            if (Application.OpenForms.Cast<Form>().Any(form => form.Visible && form.Modal))
                return true;

            // plus anything modal that is NOT one of ours, such as a WinForms message box:
            // a #32770 dialog class owned by this thread, which our own forms never are
            var found = false;
            var name = new StringBuilder(16);
            // EnumThreadWindows only lists windows of the calling thread, so read DialogOpen on
            // the UI thread.
            EnumThreadWindows(GetCurrentThreadId(), (window, _) =>
            {
                name.Clear();
                // Capacity 16 fits "#32770" with its terminator; longer class names come back cut
                // to 15 characters and never match.
                if (IsWindowVisible(window) && GetClassName(window, name, 16) > 0 && name.ToString() == "#32770")
                    found = true;

                // Returning false ends the enumeration at the first match.
                return !found;
            }, nint.Zero);

            return found;
        }
    }

    sealed class InputFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                // Only key and button presses and the wheel count; mouse moves and key releases
                // leave the idle clock running.
                case WmKeyDown or WmSysKeyDown
                    or WmLButtonDown or WmRButtonDown or WmMButtonDown
                    or WmNcLButtonDown or WmNcRButtonDown
                    or WmMouseWheel:
                    Interlocked.Exchange(ref _lastInput, Environment.TickCount64);
                    break;
            }

            // False passes every message on, so the filter only watches.
            return false;
        }
    }
}
