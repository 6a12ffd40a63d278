/*
 * Converts a grayscale raster into a pure black-and-white copy using the normalized tone profile,
 * or returns the input unchanged when that profile is legacy binary.
 */
namespace DiscImageStudio.BluRay;

using DiscImageStudio.Core;

/// <summary>
/// Deterministic tone adaptation of a grayscale raster into black and white pixels.
/// </summary>
public static class BluRayToneMapping
{
    public static BluRayGray8Raster Apply(
        BluRayGray8Raster source,
        ToneProfile tone,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ToneProfile normalized = tone.Normalized();
        if (normalized.IsLegacyBinary)
        {
            return source;
        }
        // Works on a copy, so the source raster is never modified.
        byte[] pixels = source.Pixels.ToArray();
        for (int i = 0; i < pixels.Length; i++)
        {
            // Cancellation is polled once per 65,536 pixels, at indexes 0, 65536, 131072 and so
            // on.
            if ((i & 0xffff) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            pixels[i] = normalized.UseWhite(pixels[i], i, 128d) ? (byte)255 : (byte)0;
        }
        cancellationToken.ThrowIfCancellationRequested();
        return new BluRayGray8Raster(source.Width, source.Height, pixels);
    }
}
