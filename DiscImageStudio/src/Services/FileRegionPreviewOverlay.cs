/*
 * Rewrites a square disc preview image in place by painting the disc area outside a chosen sector
 * range with one opaque colour. Each format entry point validates its parameters and range, then
 * turns the start and exclusive end sectors into radii with that format's own geometry. Apply
 * decodes the file, converts it to BGRA, tests each pixel's squared radius against the ring
 * bounds, and saves the result as PNG over the same path.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiscImageStudio.BluRay;
using DiscImageStudio.Cd;
using DiscImageStudio.Core;
using DiscImageStudio.Dvd;

namespace DiscImageStudio.Services;

/// <summary>
/// Draws the data-geometry mapping of a selected logical file region onto
/// a rendered square disc preview and saves the result as a PNG.
/// </summary>
internal static class FileRegionPreviewOverlay
{
    internal static void ApplyCd(
        string path,
        CdDiscParameters actual,
        uint drawingStartLba,
        uint drawingEndLbaExclusive,
        CancellationToken token = default)
    {
        actual.Validate();
        ValidateRange(checked((uint)actual.Sectors), drawingStartLba, drawingEndLbaExclusive);
        // The byte offset is computed in long so that a large LBA times the sector size cannot
        // wrap in uint arithmetic.
        Apply(path,
              actual.InnerRadiusMm,
              actual.OuterRadiusMm,
              actual.RadiusFromByte(drawingStartLba * (long)CdDiscParameters.RawSectorBytes),
              actual.RadiusFromByte(drawingEndLbaExclusive * (long)CdDiscParameters.RawSectorBytes),
              dvdPixelCoordinates: false,
              token,
              cdImageOuterRadius: actual.ImageOuterRadiusMm);
    }

    internal static void ApplyDvd(
        string path,
        DvdStreamingOptions actual,
        uint drawingStartLba,
        uint drawingEndLbaExclusive,
        CancellationToken token = default)
    {
        actual.Validate();
        ValidateRange(actual.TotalSectors, drawingStartLba, drawingEndLbaExclusive);
        // The per-sector factor times the channel bit length gives nanometres, and 1e-6 converts
        // them to millimetres.
        var trackLengthMm = actual.TotalSectors * 38_688d * actual.ChannelBitLengthNm * 1e-6;
        var geometry = DvdTrackGeometry.Create(
            actual.InnerRadiusMm,
            actual.OuterRadiusMm,
            trackLengthMm,
            actual.PitchLinear,
            actual.PitchQuadratic,
            actual.PitchCubic);
        // Arc length is taken in proportion to the LBA, so LBA TotalSectors/2 maps to
        // trackLengthMm/2.
        double RadiusAt(uint lba) => geometry.RadiusAtArcLength(
            trackLengthMm * ((double)lba / actual.TotalSectors));

        Apply(path,
              actual.InnerRadiusMm,
              actual.OuterRadiusMm,
              RadiusAt(drawingStartLba),
              RadiusAt(drawingEndLbaExclusive),
              dvdPixelCoordinates: true,
              token);
    }

    internal static void ApplyBluRay(
        string path,
        BluRayDiscParameters actual,
        uint drawingStartSector,
        uint drawingEndSectorExclusive,
        CancellationToken token = default)
    {
        actual.Validate();
        ValidateRange(actual.TotalSectors, drawingStartSector, drawingEndSectorExclusive);
        var geometry = new BluRayTrackGeometry(actual);
        // Because ValidateRange allows end == TotalSectors, AtSector is also asked for the
        // position just past the last sector.
        Apply(path,
              actual.InnerRadiusMm,
              actual.OuterRadiusMm,
              geometry.AtSector(drawingStartSector).RadiusMm,
              geometry.AtSector(drawingEndSectorExclusive).RadiusMm,
              dvdPixelCoordinates: false,
              token);
    }

    private static void ValidateRange(uint total, uint start, uint end)
    {
        // An empty range is rejected, but the end may equal the total: with total 1000, 0..1000
        // passes and 0..1001 throws.
        if (start >= end || end > total)
            throw new ArgumentOutOfRangeException(nameof(start), "Preview drawing range must lie inside the disc.");
    }

    private static void Apply(string path,
                              double inner,
                              double outer,
                              double drawingInner,
                              double drawingOuter,
                              bool dvdPixelCoordinates,
                              CancellationToken token,
                              double? cdImageOuterRadius = null)
    {
        token.ThrowIfCancellationRequested();
        BitmapSource source;
        // OnLoad reads the whole image before the stream closes, which lets the same path be
        // overwritten at the end.
        using (var input = File.OpenRead(path))
        {
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            source = decoder.Frames[0];
        }
        if (source.PixelWidth != source.PixelHeight)
            throw new ArgumentException("Disc previews must be square.", nameof(path));
        if (source.Format != PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        int size = source.PixelWidth;
        int stride = checked(size * 4);
        var pixels = new byte[checked(stride * size)];
        source.CopyPixels(pixels, stride, 0);
        // The centre and scale follow each format's pixel convention. With size 1000 and outer 60
        // mm, DVD uses centre 499.5 and scale 120/999, so pixel 0 lands exactly at -60 mm. CD uses
        // centre 500 and spreads the image outer radius over 1000 pixels.
        double center = cdImageOuterRadius is null ? (size - 1) / 2d : size / 2d;
        double scale = (cdImageOuterRadius ?? outer) * 2d / (dvdPixelCoordinates ? size - 1 : size);
        // Comparing squared radii avoids a square root per pixel.
        double innerSq = inner * inner, outerSq = outer * outer;
        double drawInnerSq = drawingInner * drawingInner, drawOuterSq = drawingOuter * drawingOuter;

        for (int y = 0; y < size; y++)
        {
            // Cancellation is checked once per row, not per pixel.
            token.ThrowIfCancellationRequested();
            var dy = (y - center) * scale;
            for (int x = 0; x < size; x++)
            {
                var dx = (x - center) * scale;
                var r2 = dx * dx + dy * dy;
                // Leave the central hole, the area outside the disc and the
                // selected drawing range untouched.
                if (r2 < innerSq || r2 >= outerSq || r2 >= drawInnerSq && r2 < drawOuterSq)
                    continue;
                // A pixel whose radius equals drawingOuter gets painted, while one equal to
                // drawingInner is left as it was.
                int p = y * stride + x * 4;
                pixels[p] = 21;        // B
                pixels[p + 1] = 204;   // G
                pixels[p + 2] = 250;   // R
                pixels[p + 3] = 255;   // A
            }
        }

        // This last check comes before File.Create truncates the file, so a cancelled call leaves
        // the original image intact.
        token.ThrowIfCancellationRequested();
        var output = BitmapSource.Create(
            size, size, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
