/*
 * Declares the contracts a host uses to share its screen and take remote input. A capturer reports
 * tiles and geometry, and an injector maps image coordinates onto the physical screen. A feedback
 * interface reports accepted and refused input, and a mail sender reaches people who are offline.
 * The injector's ScreenBounds and ImageSize are settable, so a caller can copy the capturer's
 * values into it and keep pointer positions aligned with the image the viewer sees.
 */
namespace CalsaVik.Core;

/// <summary>
/// The capture surface the screen-share side draws from. <see cref="TryCapture"/> reports failure cleanly, since
/// a lock screen, a disabled desktop, or UAC is a state to wait out, not an error to crash on; <see cref="ImageSize"/> is
/// what the tiles are assembled into, which is not always the geometry <see cref="Columns"/>, <see cref="Rows"/> and
/// <see cref="TileSize"/> describe.
/// </summary>
public interface IScreenCapturer : IDisposable
{
    PixelRect ScreenBounds { get; }
    PixelSize ImageSize { get; }
    int Columns { get; }
    int Rows { get; }
    int TileSize { get; }
    /// <summary>
    /// Asks the host to cap the cost of producing an image at <paramref name="quality"/> before the
    /// first frame. The paths that pay at capture time regardless may ignore it. No change to what
    /// any capture returns.
    /// </summary>
    void Prepare(CaptureQuality quality);
    bool ConsumeLayoutChange();
    /// <summary>
    /// Forces the next capture to produce a whole frame even though nothing about the screen is known to
    /// have changed. No change to the capture's size or bounds.
    /// </summary>
    void Invalidate();
    /// <summary>
    /// A false result carries its reason in failure and is a state to retry, not to throw on. A
    /// true result delivers the tiles, which form a whole frame after Invalidate.
    /// </summary>
    bool TryCapture(CaptureQuality quality, out List<TilePayload> tiles, out CaptureFailure failure);
}

/// <summary>Maps coordinates in the transmitted image into the physical pixel space of the host's virtual screen.</summary>
public interface IInputInjector
{
    PixelRect ScreenBounds { get; set; }
    PixelSize ImageSize { get; set; }
    /// <summary>
    /// Coordinates are positions in the transmitted image, not screen pixels, and are mapped
    /// through ImageSize onto ScreenBounds. Both must therefore be set before the first move.
    /// </summary>
    void MoveTo(int imageX, int imageY);
    void Button(byte button, bool down);
    void Wheel(int delta, bool horizontal);
    void Key(ushort virtualKey, ushort scanCode, bool extended, bool down);
    /// <summary>Releases every key the input path has been told is held down.</summary>
    void ReleaseAll();
}

/// <summary>Why input was not injected, exposed so a caller can tell the operator the real reason.</summary>
public enum InputRejection
{
    /// <summary>UAC's secure desktop is active — where Windows deliberately refuses synthesized input.</summary>
    SecureDesktop,
    /// <summary>Windows refused: no interactive desktop to inject into (lock screen, logged off, screensaver).</summary>
    NotInjectable,
    /// <summary>A command the native layer did not accept.</summary>
    Failed,
}

/// <summary>Reporting input being acted on or refused, kept off <see cref="IInputInjector"/>, which is frozen.</summary>
public interface IInputFeedback
{
    /// <summary>Raised when input arrives while the desktop will not accept it.</summary>
    event Action<InputRejection>? Rejected;

    /// <summary>Raised once per accepted command, so the host can show it is doing something.</summary>
    event Action? Accepted;
}

/// <summary>
/// A person away from the machine leaving a message for whoever is there next. What is sent is the
/// whole of what is to be told — the sender's name and their text, nothing about their rights, so
/// the machine that receives it decides nothing of that kind. <see cref="Available"/> is false where
/// there is no server to talk to, which is not the same as no one being there to receive it.
/// </summary>
public interface IChatMail
{
    bool Available { get; }
    /// <summary>
    /// The result comes back as a MailStatus, so the sender learns whether the text was held,
    /// delivered or refused instead of assuming it arrived.
    /// </summary>
    Task<MailStatus> SendAsync(string text, CancellationToken ct);
}
