using System.Runtime.InteropServices;
using CalsaVik.Core;

namespace CalsaVik.Windows;

/// <summary>
/// Injects a viewer's pointer and keys through SendInput, keeping the keys it pressed so they can all be
/// released, and telling whether Windows took each command or why it refused.
/// </summary>
public sealed class InputInjector : IInputInjector, IInputFeedback
{
    const uint Mouse = 0, Keyboard = 1;
    const uint Move = 0x0001, VerticalWheel = 0x0800, HorizontalWheel = 0x1000, VirtualDesk = 0x4000, Absolute = 0x8000;
    const uint ExtendedKey = 0x0001, KeyUp = 0x0002, ScanCode = 0x0008;
    const int AccessDenied = 5;
    // Down and up flags for the left (0), right (1) and middle (2) buttons.
    static readonly (uint Down, uint Up)[] Buttons = [(0x0002, 0x0004), (0x0008, 0x0010), (0x0020, 0x0040)];
    readonly HashSet<(ushort VirtualKey, ushort ScanCode, bool Extended)> _held = [];

    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)] struct Input { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Key; }
    [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public IntPtr Extra; }

    public event Action<InputRejection>? Rejected;
    public event Action? Accepted;

    public PixelRect ScreenBounds { get; set; }
    public PixelSize ImageSize { get; set; }

    public void MoveTo(int imageX, int imageY)
    {
        if (ImageSize.IsEmpty || ScreenBounds.IsEmpty) return;
        // Image to screen pixel, then screen pixel to 0..65535 across the virtual desktop. Example:
        // image 480 of 960 on a 1920-wide screen at 0 is pixel 960, which is 32784 of 65535.
        var x = ScreenBounds.X + (long)Math.Clamp(imageX, 0, ImageSize.Width - 1) * ScreenBounds.Width / ImageSize.Width;
        var y = ScreenBounds.Y + (long)Math.Clamp(imageY, 0, ImageSize.Height - 1) * ScreenBounds.Height / ImageSize.Height;
        var desk = NativeScreen.VirtualScreen();
        Send(MouseEvent(Move | Absolute | VirtualDesk, (int)((x - desk.X) * 65535 / Math.Max(1, desk.Width - 1)), (int)((y - desk.Y) * 65535 / Math.Max(1, desk.Height - 1)), 0));
    }

    public void Button(byte button, bool down)
    {
        if (button >= Buttons.Length) return;
        Send(MouseEvent(down ? Buttons[button].Down : Buttons[button].Up, 0, 0, 0));
    }

    public void Wheel(int delta, bool horizontal) => Send(MouseEvent(horizontal ? HorizontalWheel : VerticalWheel, 0, 0, delta));

    public void Key(ushort virtualKey, ushort scanCode, bool extended, bool down)
    {
        var key = (virtualKey, scanCode, extended);
        lock (_held) { if (down) _held.Add(key); else _held.Remove(key); }
        Send(KeyEvent(key, down));
    }

    public void ReleaseAll()
    {
        (ushort, ushort, bool)[] held;
        lock (_held) { held = [.. _held]; _held.Clear(); }
        if (held.Length > 0) Send([.. held.Select(key => KeyEvent(key, false))]);
    }

    static Input MouseEvent(uint flags, int x, int y, int data) => new() { Type = Mouse, Data = new() { Mouse = new() { X = x, Y = y, Data = data, Flags = flags } } };

    // A scan code, when given, is sent as such, so the key is the same physical key whatever the layout.
    static Input KeyEvent((ushort VirtualKey, ushort ScanCode, bool Extended) key, bool down) => new()
    {
        Type = Keyboard,
        Data = new() { Key = new() { VirtualKey = key.VirtualKey, ScanCode = key.ScanCode, Flags = (key.ScanCode != 0 ? ScanCode : 0) | (key.Extended ? ExtendedKey : 0) | (down ? 0 : KeyUp) } },
    };

    void Send(params Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != 0) { Accepted?.Invoke(); return; }
        var error = Marshal.GetLastWin32Error();
        var desktop = NativeScreen.InputDesktop();
        Rejected?.Invoke(NativeScreen.IsSecure(desktop) ? InputRejection.SecureDesktop
            : error == AccessDenied || desktop is null ? InputRejection.NotInjectable : InputRejection.Failed);
    }
}
