/*
 * Brushes and a typeface for disc and calibration drawing are looked up by resource key on every
 * property read; when no application exists or the key doesn't resolve to a Brush, a fixed colour
 * is returned instead. Nothing is cached, so a resource swapped at runtime shows up on the next
 * read.
 */
using System.Windows;
using System.Windows.Media;

namespace DiscImageStudio.Controls;

internal static class DiscTheme
{
    public static Brush Backdrop => Resolve("DiscCanvasBackdropBrush", 13, 13, 15);
    public static Brush DiscBody => Resolve("DiscBodyBrush", 28, 28, 32);
    public static Brush Hub => Resolve("DiscHubBrush", 13, 13, 15);
    public static Brush Ring => Resolve("DiscRingBrush", 48, 51, 133, 255);
    public static Brush Guide => Resolve("DiscGuideBrush", 85, 161, 161, 170);
    public static Brush Mask => Resolve("DiscMaskBrush", 136, 0, 0, 0);
    public static Brush Selection => Resolve("DiscSelectionBrush", 51, 133, 255);
    /// <summary>
    /// MissingImage and Outlier share one key and one fallback colour, so restyling that resource
    /// changes both.
    /// </summary>
    public static Brush MissingImage => Resolve("DangerBrush", 243, 18, 96);

    public static Brush PhotoBackdrop => Resolve("CalibrationPhotoBackdropBrush", 19, 21, 26);
    public static Brush Caption => Resolve("CalibrationCaptionBrush", 220, 19, 21, 26);
    public static Brush Edge => Resolve("CalibrationEdgeBrush", 116, 192, 255);
    public static Brush HubOutline => Resolve("CalibrationHubOutlineBrush", 255, 165, 0);
    public static Brush Trace => Resolve("CalibrationTraceBrush", 0, 255, 255);
    public static Brush Prediction => Resolve("CalibrationPredictionBrush", 255, 140, 0);
    public static Brush Outlier => Resolve("DangerBrush", 243, 18, 96);
    public static Brush Handle => Resolve("CalibrationHandleBrush", 211, 211, 211);
    public static Brush Outline => Resolve("CalibrationOutlineBrush", 0, 0, 0);

    /// <summary>
    /// Falls back to a font list when there is no application or the resource isn't a FontFamily.
    /// </summary>
    public static FontFamily Font => Application.Current?.TryFindResource("AppFontFamily") as FontFamily
                                    ?? new FontFamily("Microsoft YaHei UI, Segoe UI");

    public static Typeface Typeface => new(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Opaque shorthand: alpha is fixed at 255.
    /// </summary>
    private static Brush Resolve(string key, byte r, byte g, byte b)
        => Resolve(key, 255, r, g, b);

    private static Brush Resolve(string key, byte a, byte r, byte g, byte b)
    {
        if (Application.Current?.TryFindResource(key) is Brush brush) return brush;
        // A new fallback brush is built on every read; freezing makes it immutable and usable from
        // any thread.
        var fallback = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        fallback.Freeze();
        return fallback;
    }
}
