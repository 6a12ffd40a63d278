using DiscImageStudio.BluRay;
using DiscImageStudio.Core;
using DiscImageStudio.ImageIO;

namespace DiscImageStudio.Services;

/// <summary>
/// The host's image loader for the Blu-ray engine and its previews: decodes a picture into the
/// engine's 8-bit grey raster.
/// </summary>
public static class BluRayImageLoader
{
    /// <summary>
    /// Grey is Rec. 709 luma blended over white by alpha, as the imaging library weighs it. A tone
    /// maps the raster to black and white as generation does; the Blu-ray module applies the tone
    /// itself, so it loads with none (a second pass would flip pure white pixels).
    /// </summary>
    public static BluRayGray8Raster Load(string path, ToneProfile? tone, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        BgraRaster source = RasterCodec.LoadBgra32(path);
        byte[] bgra = source.Pixels;
        var gray = new byte[checked(source.Width * source.Height)];
        for (int i = 0; i < gray.Length; i++)
        {
            if ((i & 0xffff) == 0)
                token.ThrowIfCancellationRequested();
            gray[i] = Gray(bgra, i);
        }
        var raster = new BluRayGray8Raster(source.Width, source.Height, gray);
        return tone is { } profile ? BluRayToneMapping.Apply(raster, profile, token) : raster;
    }

    /// <summary>
    /// Rec. 709 luminance of one BGRA pixel over white. GrayscaleDither.ProcessPixels weighs
    /// pixels this way but diffuses them over a few levels; this keeps every grey value.
    /// </summary>
    internal static byte Gray(byte[] bgra, int pixel)
    {
        int p = pixel * 4;
        double luminance = (2126 * bgra[p + 2] + 7152 * bgra[p + 1] + 722 * bgra[p]) / 10_000.0;
        return (byte)Math.Round(255.0 - (255.0 - luminance) * bgra[p + 3] / 255.0);
    }
}
