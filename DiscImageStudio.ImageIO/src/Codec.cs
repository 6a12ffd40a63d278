namespace DiscImageStudio.ImageIO;

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// A top-down BGRA-8888 pixel buffer, tightly packed (the stride is <c>Width * 4</c>).
/// </summary>
public sealed record BgraRaster(int Width, int Height, byte[] Pixels);

/// <summary>
/// Loads images into BGRA buffers and saves pixel buffers as PNG.
/// </summary>
public static class RasterCodec
{
    /// <summary>
    /// int.MaxValue / 4, so the largest allowed buffer (536,870,911 × 4 = 2,147,483,644 bytes)
    /// still fits in an int-indexed byte array.
    /// </summary>
    private const long MaxPixels = 536870911L;

    /// <summary>
    /// Decodes <paramref name="path"/> into a BGRA framebuffer.
    /// <paramref name="maxPixels"/> bounds the buffer; it is capped at <see cref="MaxPixels"/>.
    /// </summary>
    public static BgraRaster LoadBgra32(string path, long maxFileBytes = long.MaxValue,
        long maxPixels = MaxPixels)
    {
        using var stream = File.OpenRead(Path.GetFullPath(path));
        // Size is checked before any decoding, so an oversized file is refused without parsing it.
        CheckFileSize(stream, maxFileBytes);
        return Decode(stream, maxPixels);
    }

    /// <summary>
    /// Checks the file size and reads just the image header, refusing a source whose
    /// size or pixel count exceeds the given limits.
    /// </summary>
    public static void ValidateSource(string path, long maxFileBytes, long maxPixels)
    {
        using var stream = File.OpenRead(Path.GetFullPath(path));
        CheckFileSize(stream, maxFileBytes);
        ReadHeader(stream, maxPixels);
    }

    /// <summary>Writes a pixel buffer as a PNG; <paramref name="grayscale"/> saves one byte per pixel.</summary>
    public static void SavePng(string path, int width, int height, byte[] pixels, bool grayscale)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Checked multiplication turns overflowing dimensions into an exception rather than a
        // wrapped length that could match.
        if (pixels.Length != checked(width * height * (grayscale ? 1 : 4)))
        {
            throw new ArgumentException("Pixel buffer length does not match the dimensions and format.", nameof(pixels));
        }

        WritePng(path, width, height, pixels, grayscale);
    }

    private static void CheckFileSize(FileStream stream, long maxBytes)
    {
        if (stream.Length > maxBytes)
        {
            throw new ArgumentException(
                $"The source image must be no larger than {maxBytes / 1048576.0:G} MiB.", "path");
        }
    }

    private static void CheckDimensions(int width, int height, long maxPixels)
    {
        // A caller can only lower the pixel limit, never raise it above MaxPixels.
        var most = Math.Min(maxPixels, MaxPixels);
        // Multiplying as long keeps huge dimensions from wrapping around before the comparison.
        if (width <= 0 || height <= 0 || (long)width * height > most)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"The source image must contain between 1 and {most:N0} pixels."), "path");
        }
    }

    private static BitmapFrame ReadHeader(Stream stream, long maxPixels)
    {
        // With the default cache option, pixels can be decoded lazily, so the stream must stay
        // open until CopyPixels has run.
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.Default);
        if (decoder.Frames.Count == 0)
        {
            throw new ArgumentException("The source image contains no frames.", "path");
        }

        // Only the first frame is used; any later frames are ignored.
        var frame = decoder.Frames[0];
        CheckDimensions(frame.PixelWidth, frame.PixelHeight, maxPixels);
        return frame;
    }

    private static BgraRaster Decode(Stream stream, long maxPixels)
    {
        var frame = ReadHeader(stream, maxPixels);
        BitmapSource source = frame.Format == PixelFormats.Bgra32
            ? frame
            : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        // The pixel cap bounds both products, so these checked multiplications stay within int
        // range.
        var stride = checked(frame.PixelWidth * 4);
        var pixels = new byte[checked(stride * frame.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        return new BgraRaster(frame.PixelWidth, frame.PixelHeight, pixels);
    }

    private static void WritePng(string path, int width, int height, byte[] pixels, bool grayscale)
    {
        var format = grayscale ? PixelFormats.Gray8 : PixelFormats.Bgra32;
        var image = BitmapSource.Create(width, height, 96, 96, format, null, pixels,
            checked(width * (grayscale ? 1 : 4)));

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
