using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CalsaVik.Core;

namespace CalsaVik.Windows;

/// <summary>
/// Copies the virtual screen with GDI, scales it and cuts it into JPEG tiles, sending only the tiles whose
/// pixels changed since the previous frame unless a whole frame was asked for or the layout changed.
/// </summary>
public sealed class ScreenCapturer : IScreenCapturer
{
    Bitmap? _shot, _scaled;
    byte[] _current = [], _previous = [];
    bool _havePrevious, _layoutChanged;
    volatile bool _invalidated = true;
    int _jpegQuality = -1;

    public PixelRect ScreenBounds { get; private set; }
    public PixelSize ImageSize { get; private set; }
    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public int TileSize => Protocol.TileSize;

    public ScreenCapturer()
    {
        Layout(NativeScreen.VirtualScreen(), CaptureQuality.Default);
        _layoutChanged = false;
    }

    public void Prepare(CaptureQuality quality) => Layout(NativeScreen.VirtualScreen(), quality);

    public bool ConsumeLayoutChange()
    {
        var changed = _layoutChanged;
        _layoutChanged = false;
        return changed;
    }

    public void Invalidate() => _invalidated = true;

    public bool TryCapture(CaptureQuality quality, out List<TilePayload> tiles, out CaptureFailure failure)
    {
        tiles = [];
        failure = CaptureFailure.NoScreen;
        var bounds = NativeScreen.VirtualScreen();
        if (bounds.IsEmpty) return false;
        Layout(bounds, quality);
        try
        {
            _shot ??= new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(_shot))
                graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, new Size(bounds.Width, bounds.Height), CopyPixelOperation.SourceCopy);
            var frame = _shot;
            if (ImageSize != bounds.Size)
            {
                _scaled ??= new Bitmap(ImageSize.Width, ImageSize.Height, PixelFormat.Format32bppRgb);
                using var graphics = Graphics.FromImage(_scaled);
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(_shot, 0, 0, ImageSize.Width, ImageSize.Height);
                frame = _scaled;
            }
            var stride = Read(frame);
            var whole = _invalidated || !_havePrevious || quality.JpegQuality != _jpegQuality;
            _invalidated = false;
            _jpegQuality = quality.JpegQuality;
            for (var row = 0; row < Rows; row++)
                for (var column = 0; column < Columns; column++)
                {
                    var area = new Rectangle(column * TileSize, row * TileSize, Math.Min(TileSize, ImageSize.Width - column * TileSize), Math.Min(TileSize, ImageSize.Height - row * TileSize));
                    if (!whole && !Changed(area, stride)) continue;
                    using var tile = frame.Clone(area, PixelFormat.Format32bppRgb);
                    tiles.Add(new(row * Columns + column, NativeScreen.Jpeg(tile, quality.JpegQuality)));
                }
            (_previous, _current) = (_current, _previous);
            _havePrevious = true;
            return true;
        }
        catch (Win32Exception exception)
        {
            failure = NativeScreen.Failure(CaptureProblem.ScreenCopy, exception.NativeErrorCode, exception.Message);
        }
        catch (ExternalException exception)
        {
            // GDI+ errors carry an HRESULT-like status, not a Win32 code.
            failure = NativeScreen.Failure(CaptureProblem.Unexpected, null, exception.Message);
        }
        return false;
    }

    public void Dispose() => Release();

    // Takes the bounds and the scaled size; a change from the last layout is reported once and
    // forces a whole frame. Example: 1920x1080 at 50% gives 960x540, 10 columns and 6 rows.
    void Layout(PixelRect bounds, CaptureQuality quality)
    {
        var scale = Math.Clamp(quality.ScalePercent, 1, 100);
        var size = bounds.IsEmpty ? PixelSize.Empty : new PixelSize(Math.Max(1, bounds.Width * scale / 100), Math.Max(1, bounds.Height * scale / 100));
        if (bounds == ScreenBounds && size == ImageSize) return;
        _layoutChanged = true;
        ScreenBounds = bounds;
        ImageSize = size;
        Columns = (size.Width + TileSize - 1) / TileSize;
        Rows = (size.Height + TileSize - 1) / TileSize;
        Release();
    }

    void Release()
    {
        _shot?.Dispose();
        _scaled?.Dispose();
        _shot = _scaled = null;
        _havePrevious = false;
    }

    // Copies the frame's pixels into _current and returns the bytes per row.
    int Read(Bitmap frame)
    {
        var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var length = data.Stride * frame.Height;
            if (_current.Length != length) _current = new byte[length];
            Marshal.Copy(data.Scan0, _current, 0, length);
            return data.Stride;
        }
        finally { frame.UnlockBits(data); }
    }

    bool Changed(Rectangle area, int stride)
    {
        if (_previous.Length != _current.Length) return true;
        for (var y = area.Top; y < area.Bottom; y++)
        {
            var start = y * stride + area.Left * 4;
            if (!_current.AsSpan(start, area.Width * 4).SequenceEqual(_previous.AsSpan(start, area.Width * 4))) return true;
        }
        return false;
    }
}
