using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>Platform-neutral pixel dimensions.</summary>
public readonly record struct PixelSize(int Width, int Height)
{
  public static readonly PixelSize Empty = new(0, 0);
  public bool IsEmpty => Width <= 0 || Height <= 0;
  public override string ToString() => $"{Width}x{Height}";
}

/// <summary>Pixel rectangle owned by CalsaVik core libraries instead of the host OS.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
  public static readonly PixelRect Empty = new(0, 0, 0, 0);
  public int Right => X + Width;
  public int Bottom => Y + Height;
  public bool IsEmpty => Width <= 0 || Height <= 0;
  public PixelSize Size => new(Width, Height);
}

/// <summary>Capture strategy: scale, JPEG quality and frame rate.</summary>
public sealed record CaptureQuality(int ScalePercent, int JpegQuality, int Fps)
{
  public static readonly CaptureQuality Default = new(100, 60, 12);
}

public readonly record struct TilePayload(int Index, byte[] Jpeg);

/// <summary>Typed capture failure, described in the requested language.</summary>
public sealed record CaptureFailure(
  CaptureProblem Problem,
  int? Win32Code = null,
  string? SystemMessage = null,
  bool SecureDesktop = false,
  string? Desktop = null)
{
  public static readonly CaptureFailure NoScreen = new(CaptureProblem.NoScreen);

  public string Describe(Lang lang)
  {
    var cause = Win32Code is not (null or 0) ? SystemMessage ?? string.Empty : L.T(lang, "host.capture.unknown_cause");
    var text = Problem switch
    {
      CaptureProblem.NoScreen => L.T(lang, "host.capture.no_screen"),
      CaptureProblem.DisplayContext =>
        L.T(lang, "host.capture.open_display_failed", ("reason", cause), ("code", Win32Code ?? 0)),
      CaptureProblem.ScreenCopy => Win32Code is { } code
        ? L.T(lang, "host.capture.copy_failed_detail", ("reason", cause), ("code", code))
        : L.T(lang, "host.capture.copy_failed"),
      CaptureProblem.ScreenRecordingPermission => L.T(lang, "host.mac.capture.permission"),
      CaptureProblem.ImageRead => L.T(lang, "host.mac.capture.read_failed"),
      _ => SystemMessage ?? string.Empty,
    };
    var detail = new System.Text.StringBuilder(text);
    if (SecureDesktop)
      detail.Append(". ").Append(L.T(lang, "host.capture.secure_desktop"));
    else if (Desktop is { Length: > 0 })
      detail.Append(". ").Append(L.T(lang, "host.capture.system_desktop", ("desktop", Desktop)));
    return detail.ToString();
  }
}
