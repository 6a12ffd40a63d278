using System.Windows.Media.Imaging;

namespace DiscImageStudio.Imaging;

/// <summary>Converts an arbitrary image to four preset shades of black and white.</summary>
public static class FourLevelDither
{
    /// <summary>The four ring colours used by Disc Image Studio: black, grey 66%, grey 33% and white.</summary>
    public static ReadOnlySpan<byte> Levels => [0, 85, 170, 255];

    public static BitmapSource LoadImage(string path) => GrayscaleDither.LoadImage(path);

    /// <summary>
    /// Dithers against the four fixed levels using the default unweighted luminance, since no
    /// linearizeSrgb argument is passed.
    /// </summary>
    public static BitmapSource Process(BitmapSource source,
        CancellationToken cancellationToken = default)
        => GrayscaleDither.Process(source, Levels, cancellationToken);

    public static byte[] ProcessPixels(ReadOnlySpan<byte> bgra, int width, int height,
        CancellationToken cancellationToken = default)
        => GrayscaleDither.ProcessPixels(bgra, width, height, Levels, cancellationToken);

    /// <summary>
    /// Rejects any pixel outside the four levels, so only output from Process or an equivalent
    /// quantization can be saved.
    /// </summary>
    public static void SavePng(BitmapSource output, string path)
        => GrayscaleDither.SavePng(output, path, Levels);
}
