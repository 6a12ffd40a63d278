using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiscImageStudio.Services;

/// <summary>
/// Decodes layer images and draws the layer stack into the design composite. The composite is a
/// square spanning the canvas diameter; the Design page's canvas draws the layers through the same
/// millimetre mapping, so what it shows is what is exported.
/// </summary>
public static class DesignComposer
{
    /// <summary>The full image, frozen so it can be drawn on any thread; null when the file cannot be decoded.</summary>
    public static BitmapSource? DecodeFrozenImage(string path) => Decode(path, decodePixelWidth: 0);

    /// <summary>
    /// A 96px-wide decode of the same file for the layer list.
    /// </summary>
    public static BitmapSource? DecodeThumbnail(string path) => Decode(path, decodePixelWidth: 96);

    /// <summary>A width of 0 decodes the image at its own size.</summary>
    private static BitmapSource? Decode(string path, int decodePixelWidth)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad reads the whole stream before EndInit returns, so the bitmap stays valid
            // after the using block closes the file.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.DecodePixelWidth = decodePixelWidth;
            decoded.StreamSource = stream;
            decoded.EndInit();
            // Frozen so the bitmap can be used from threads other than the one that decoded it.
            decoded.Freeze();
            return decoded;
        }
        catch (Exception)
        {
            // A thumbnail is decoration only, and a missing full image is reported by the caller,
            // so a failed decode never throws here.
            return null;
        }
    }

    /// <summary>
    /// Draws <paramref name="items"/> (top layer first, as in the layer list) on white and writes
    /// a square PNG of <paramref name="sizePx"/> pixels spanning 2 × <paramref name="canvasOuterRadiusMm"/>.
    /// Runs on an STA thread (<see cref="StaWorker"/>).
    /// </summary>
    public static void Render(IReadOnlyList<DesignLayerRenderItem> items, double canvasOuterRadiusMm, int sizePx, string outputPngPath)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizePx);
        if (!double.IsFinite(canvasOuterRadiusMm) || canvasOuterRadiusMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(canvasOuterRadiusMm));

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
        {
            // Opaque white: uncovered canvas reads as white, as transparent pixels do in the
            // imaging library's dither.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, sizePx, sizePx));
            DrawLayers(context, items, new Point(sizePx / 2.0, sizePx / 2.0), sizePx / (2.0 * canvasOuterRadiusMm));
        }
        var bitmap = new RenderTargetBitmap(sizePx, sizePx, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // Written beside the target and moved over it, so a reader never sees a half-written file;
        // the name is unique because a newer render of the same file may overlap this one.
        string temporary = $"{outputPngPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(stream);
            File.Move(temporary, outputPngPath, overwrite: true);
        }
        finally
        {
            // Nothing is left after a successful move; after a failure this removes the partial file.
            File.Delete(temporary);
        }
    }

    /// <summary>Draws from the last item (the bottom layer) to the first, so the first item ends on top.</summary>
    internal static void DrawLayers(DrawingContext context, IReadOnlyList<DesignLayerRenderItem> items, Point center, double pixelsPerMm)
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            DesignLayerRenderItem item = items[i];
            Rect bounds = LayerBounds(item, pixelsPerMm);
            if (bounds.IsEmpty)
                continue;
            context.PushTransform(new MatrixTransform(LayerTransform(item, center, pixelsPerMm)));
            context.DrawImage(item.Image, bounds);
            context.Pop();
        }
    }

    /// <summary>
    /// The layer's scaled size in pixels, centred on its own origin; empty when the scale leaves no
    /// area (zero, negative or not a number).
    /// </summary>
    internal static Rect LayerBounds(DesignLayerRenderItem item, double pixelsPerMm)
    {
        double width = item.BaseWidthMm * item.Scale * pixelsPerMm;
        double height = item.BaseHeightMm * item.Scale * pixelsPerMm;
        if (!(width > 0 && height > 0) || !double.IsFinite(width) || !double.IsFinite(height))
            return Rect.Empty;
        return new Rect(-width / 2, -height / 2, width, height);
    }

    /// <summary>
    /// Rotates the layer about its centre (clockwise for positive degrees, as on screen) and moves
    /// that centre to the disc centre plus its offset.
    /// </summary>
    internal static Matrix LayerTransform(DesignLayerRenderItem item, Point center, double pixelsPerMm)
    {
        var matrix = Matrix.Identity;
        matrix.Rotate(item.RotationDeg);
        matrix.Translate(center.X + item.TranslateXMm * pixelsPerMm, center.Y + item.TranslateYMm * pixelsPerMm);
        return matrix;
    }
}
