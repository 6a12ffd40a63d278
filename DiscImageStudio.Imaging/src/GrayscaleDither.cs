/*
 * Reduces images to a fixed, ascending set of grey levels by error diffusion and writes the
 * results as PNG. LoadImage decodes a file into a frozen Bgra32 bitmap. Process copies a bitmap's
 * pixels into a BGRA byte buffer, passes them to ProcessPixels and wraps the one-byte-per-pixel
 * result as a Gray8 bitmap that keeps the source DPI. ProcessPixels applies serpentine
 * Floyd–Steinberg diffusion, optionally measuring luminance and level distances in linear light
 * through a shared lookup table. SavePng rejects any pixel outside the chosen levels, then writes
 * through a temporary file that is moved over the target.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiscImageStudio.Imaging;

/// <summary>Generic grey-scale computation and validation, with an independent error-diffusion pass.</summary>
public static class GrayscaleDither
{
    /// <summary>
    /// Built once per type; maps each byte to its linear-light value rescaled to 0–255, so byte 128
    /// maps to about 55.
    /// </summary>
    private static readonly double[] LinearSrgbLevels = BuildLinearSrgbLevels();

    public static BitmapSource LoadImage(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // OnLoad decodes the whole image before the stream is disposed, and Freeze lets the bitmap
        // cross threads.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        var bgra = ToBgra32(frame);
        bgra.Freeze();
        return bgra;
    }

    public static BitmapSource Process(BitmapSource source, ReadOnlySpan<byte> levels,
        CancellationToken cancellationToken = default, bool linearizeSrgb = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        int width = source.PixelWidth;
        int height = source.PixelHeight;
        // Checked arithmetic throws OverflowException for oversized images instead of allocating a
        // wrapped, too-small buffer.
        int stride = checked(width * 4);
        byte[] bgra = new byte[checked(stride * height)];
        ToBgra32(source).CopyPixels(bgra, stride, 0);
        byte[] output = ProcessPixels(bgra, width, height, levels, cancellationToken, linearizeSrgb);

        // Stride equals width because Gray8 stores one byte per pixel.
        var result = BitmapSource.Create(width, height,
            ValidDpi(source.DpiX), ValidDpi(source.DpiY),
            PixelFormats.Gray8, null, output, width);
        result.Freeze();
        return result;
    }


    public static byte[] ProcessPixels(ReadOnlySpan<byte> bgra, int width, int height,
        ReadOnlySpan<byte> levels, CancellationToken cancellationToken = default,
        bool linearizeSrgb = false)
    {
        ValidateLevels(levels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        int pixelCount = checked(width * height);
        int byteCount = checked(pixelCount * 4);
        // The buffer must be tightly packed, with no row padding, because pixel offsets are
        // computed as (y × width + x) × 4.
        if (bgra.Length != byteCount)
            throw new ArgumentException("The BGRA buffer must contain exactly width × height × 4 bytes.", nameof(bgra));

        cancellationToken.ThrowIfCancellationRequested();

        // Keep the arithmetic integer-based (scaled by 10 000) for bit-exact reproducibility in other implementations.
        // The optional sRGB-aware metric uses a 256-entry lookup table instead of per-pixel powers.
        var levelValues = new double[levels.Length];
        // With linearization on, levels are compared in linear light, but the original byte levels
        // are still written out.
        for (int i = 0; i < levels.Length; i++)
            levelValues[i] = linearizeSrgb ? LinearSrgbLevels[levels[i]] : levels[i];

        var result = new byte[pixelCount];
        // Because c = x + 1, the neighbours c − 1 and c + 1 stay within 0..width + 1; error
        // landing in the spare cells is never read.
        var curr = new double[width + 2];   // one spare cell on each side, avoiding border branches
        var next = new double[width + 2];

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Serpentine scanning alternates the diffusion direction.
            int dir = (y & 1) == 0 ? 1 : -1;
            int rowOffset = y * width;
            // Even rows run left to right, odd rows right to left, so the forward error always
            // goes to the pixel processed next.
            int x = dir > 0 ? 0 : width - 1;

            for (int i = 0; i < width; i++)
            {
                int pixel = rowOffset + x;
                int p = pixel * 4;
                // The luminance is blended over white according to the alpha channel.
                double luminance = linearizeSrgb
                    ? 0.2126 * LinearSrgbLevels[bgra[p + 2]] + 0.7152 * LinearSrgbLevels[bgra[p + 1]] + 0.0722 * LinearSrgbLevels[bgra[p + 0]]
                    : (2126 * bgra[p + 2] + 7152 * bgra[p + 1] + 722 * bgra[p + 0]) / 10_000.0;
                // Example: black (luminance 0) at alpha 128 gives 255 − 255 × 128 / 255 = 127;
                // alpha 0 gives white.
                double lum = 255.0 - (255.0 - luminance) * bgra[p + 3] / 255.0;

                int c = x + 1;
                // Accumulated error can push value below 0 or above 255; the level search still
                // clamps it to the first or last level.
                double value = lum + curr[c];

                // The threshold midpoint belongs to the upper level (values below the midpoint stay down).
                int levelIndex = FindNearestLevelIndex(value, levelValues);
                // The output holds the caller's byte level, not the linearized value used for
                // matching.
                result[pixel] = levels[levelIndex];

                // Example with levels 0, 85, 170, 255: value 100 picks 85, err = 15, and the next
                // pixel receives 15 × 7/16 ≈ 6.56.
                double err = value - levelValues[levelIndex];
                curr[c + dir] += err * 0.4375;            // 7/16 forward
                next[c - dir] += err * 0.1875;            // 3/16 backward
                next[c] += err * 0.3125;                  // 5/16 below
                next[c + dir] += err * 0.0625;            // 1/16 forward diagonal

                x += dir;
            }

            (curr, next) = (next, curr);
            // After the swap, next holds the finished row's buffer, which must be zeroed before it
            // collects error for the row after; otherwise old errors would be added twice.
            Array.Clear(next, 0, next.Length);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }


    /// <summary>Saves a selected-level grey image as an exact NDS-ring PNG, not as JPEG.</summary>
    public static void SavePng(BitmapSource output, string path, ReadOnlySpan<byte> levels)
    {
        ValidateLevels(levels);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Dithered images must be saved as lossless PNG files (.png).", nameof(path));

        // Gray8 is required so that each copied byte is a single pixel value that can be checked
        // against the levels.
        if (output.Format != PixelFormats.Gray8)
            throw new ArgumentException("The output must be a Gray8 bitmap.", nameof(output));

        var row = new byte[output.PixelWidth];
        for (int y = 0; y < output.PixelHeight; y++)
        {
            // Rows are copied one at a time so the check needs only a width-sized buffer.
            output.CopyPixels(new Int32Rect(0, y, output.PixelWidth, 1), row, row.Length, 0);
            foreach (byte value in row)
            {
                if (!levels.Contains(value))
                    throw new ArgumentException("The output may contain only the selected gray levels.", nameof(output));
            }
        }

        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);

        // Create the temporary file in the target directory so the final move is atomic on the same filesystem.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(output));

            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(stream);

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    private static BitmapSource ToBgra32(BitmapSource source)
        => source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

    /// <summary>
    /// Non-finite, zero or negative DPI falls back to 96.
    /// </summary>
    private static double ValidDpi(double dpi)
        => double.IsFinite(dpi) && dpi > 0 ? dpi : 96;

    private static void ValidateLevels(ReadOnlySpan<byte> levels)
    {
        // FindNearestLevelIndex depends on strictly ascending levels, because it returns at the
        // first midpoint the value falls below.
        if (levels.Length < 2)
            throw new ArgumentException("At least two gray levels are required.", nameof(levels));
        for (int i = 1; i < levels.Length; i++)
            if (levels[i] <= levels[i - 1])
                throw new ArgumentException("Gray levels must be distinct and sorted from dark to light.", nameof(levels));
    }

    private static double[] BuildLinearSrgbLevels()
    {
        var result = new double[256];
        for (int i = 0; i < result.Length; i++)
        {
            double normalized = i / 255.0;
            // Standard sRGB decoding: a linear segment up to 0.04045, then a power curve with
            // exponent 2.4.
            result[i] = 255.0 * (normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4));
        }
        return result;
    }



    private static int FindNearestLevelIndex(double luminance, ReadOnlySpan<double> levels)
    {
        for (int i = 0; i < levels.Length - 1; i++)
        {
            // Midpoints for 0, 85, 170, 255 are 42.5, 127.5 and 212.5; exactly 42.5 returns index
            // 1. Values below zero return index 0, and values at or above 212.5, including those
            // above 255, return the last index.
            if (luminance < (levels[i] + levels[i + 1]) / 2.0)
                return i;
        }

        return levels.Length - 1;
    }
}
