using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CalsaVik.Core;

namespace CalsaVik.Windows;

/// <summary>A small JPEG of the whole screen for an operator's preview request, made to fit in one letter.</summary>
public static class ScreenPreview
{
    // Widest side and JPEG quality, tried in order until the image fits.
    static readonly (int Side, int Quality)[] Steps = [(1024, 50), (800, 40), (640, 35), (480, 30), (360, 25), (240, 20)];

    /// <summary>
    /// The first step that fits, or the smallest step's image when none does; no image and
    /// NotCapturable when the screen cannot be copied.
    /// </summary>
    public static (byte[] Image, PreviewRefusal Refusal) Capture()
    {
        var bounds = NativeScreen.VirtualScreen();
        if (bounds.IsEmpty) return (null!, PreviewRefusal.NotCapturable);
        try
        {
            using var shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(shot))
                graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, new Size(bounds.Width, bounds.Height), CopyPixelOperation.SourceCopy);
            byte[] image = [];
            foreach (var (side, quality) in Steps)
            {
                var ratio = Math.Min(1.0, (double)side / Math.Max(bounds.Width, bounds.Height));
                using var small = new Bitmap(Math.Max(1, (int)(bounds.Width * ratio)), Math.Max(1, (int)(bounds.Height * ratio)), PixelFormat.Format32bppRgb);
                using (var graphics = Graphics.FromImage(small))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(shot, 0, 0, small.Width, small.Height);
                }
                image = NativeScreen.Jpeg(small, quality);
                if (image.Length <= ChatMailbox.MaxPreview) break;
            }
            return (image, PreviewRefusal.Captured);
        }
        catch (ExternalException) { return (null!, PreviewRefusal.NotCapturable); }
    }
}
