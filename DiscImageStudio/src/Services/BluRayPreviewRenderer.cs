/*
 * Builds square grayscale PNG previews showing where data falls on a Blu-ray disc. PixelProjection
 * turns each pixel centre into a fractional sector by following the track spiral outward from the
 * inner radius. Pixels off the recordable band are skipped and stay fully transparent.
 * RenderProjection and RenderCalibration map that sector back through BluRayTrackGeometry to
 * sample a loaded image. RenderReadback turns the sector into an ISO byte offset, then reads,
 * descrambles and classifies that byte. The payload-cell table and scrambler basis are built once
 * on first use and shared by later calls.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiscImageStudio.BluRay;
using DiscImageStudio.BluRay.Encoding;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

namespace DiscImageStudio.Services;

/// <summary>Renders Blu-ray track projections of a source image or of a disc ISO as square
/// PNG previews.  Pixels outside the recordable area stay transparent.</summary>
public static class BluRayPreviewRenderer
{
    /// <summary>
    /// Maps output pixels to fractional sectors on one disc, using an arc-length model of a
    /// constant-pitch spiral unless the disc reports a variable pitch.
    /// </summary>
    private sealed class PixelProjection
    {
        private readonly BluRayDiscParameters _disc;
        private readonly int _size;
        /// <summary>
        /// _growth is millimetres of radius gained per radian of track, and _angleOffset is the
        /// start angle in radians.
        /// </summary>
        private readonly double _mmPerPixel, _growth, _innerPrimitive, _sectorsPerMm, _angleOffset;
        private readonly BluRayTrackGeometry? _variableGeometry;
        internal PixelProjection(BluRayDiscParameters disc, int size)
        {
            _disc = disc;
            _size = size;
            _mmPerPixel = disc.OuterRadiusMm * 2 / size;
            var geometry = new BluRayTrackGeometry(disc);
            _variableGeometry = disc.HasVariablePitch ? geometry : null;
            // Pitch in micrometres divided by 2π·1000 gives mm per radian; for example, a 0.32 µm
            // pitch gives about 5.09e-5 mm per radian.
            _growth = geometry.EffectiveTrackPitchMicrometers / (Math.Tau * 1_000d);
            // Subtracting this later makes arc length count from the inner radius, so the first
            // track point is sector 0.
            _innerPrimitive = Primitive(disc.InnerRadiusMm);
            _sectorsPerMm = disc.TotalSectors / geometry.TrackLengthPerLayerMm;
            // The start angle is reduced to under one turn before conversion to radians.
            _angleOffset = (disc.StartAngleDegrees % 360d) * Math.PI / 180d;
        }
        internal bool TryGetSector(int pixelX, int pixelY, out double sector)
        {
            // Pixel centre in millimetres with the origin at the disc centre and y pointing up;
            // for size 64, pixel (0,0) lies at (-31.5, 31.5) pixels times _mmPerPixel.
            var x = (pixelX + .5 - _size / 2d) * _mmPerPixel;
            var y = (_size / 2d - pixelY - .5) * _mmPerPixel;
            if (_variableGeometry is not null)
                return _variableGeometry.TryGetSectorAtPoint(x, y, out sector);
            var radius = Math.Sqrt(x * x + y * y);
            sector = 0;
            if (radius < _disc.InnerRadiusMm || radius >= _disc.OuterRadiusMm) return false;
            // This is the angle the spiral would have at this radius, so the difference from the
            // point's polar angle tells how far the point is from the nearest turn.
            var turnPhase = _angleOffset - (radius - _disc.InnerRadiusMm) / _growth;
            // IEEERemainder folds the difference into [-π, π]; a point lying exactly on the spiral
            // gets 0 and keeps its own radius.
            var angle = Math.IEEERemainder(Math.Atan2(y, x) - turnPhase, Math.Tau);
            // This pulls the radius back along the spiral to the arm nearest the point, which can
            // fall outside the band even when the point itself is inside.
            var trackRadius = radius - angle * _growth;
            if (trackRadius < _disc.InnerRadiusMm || trackRadius >= _disc.OuterRadiusMm) return false;
            // Arc length times sectors per mm gives the sector, and the clamp keeps it strictly
            // below TotalSectors so truncating callers never reach an out-of-range index.
            sector = Math.Clamp((Primitive(trackRadius) - _innerPrimitive) * _sectorsPerMm,
                0, Math.BitDecrement(_disc.TotalSectors));
            return true;
        }
        /// <summary>
        /// This is the antiderivative of sqrt(r² + g²)/g, the arc length of an Archimedean spiral
        /// with growth g per radian.
        /// </summary>
        private double Primitive(double radius) =>
            (radius * Math.Sqrt(radius * radius + _growth * _growth)
             + _growth * _growth * Math.Asinh(radius / _growth)) / (2 * _growth);
    }

    private readonly record struct PayloadCell(double ChannelPosition, int PayloadOffset);
    private readonly record struct ReadSample(long Offset, int Pixel);

    /// <summary>
    /// Both tables are built once on first use and shared by all threads and calls.
    /// </summary>
    private static readonly Lazy<PayloadCell[]> PayloadCells =
        new(CreatePayloadCells, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<byte[][]> ScramblerBasis =
        new(CreateScramblerBasis, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// 128 serves both as the dark/light threshold for sampled images and as the neutral gray for
    /// undetermined pixels.
    /// </summary>
    private const byte UnknownLevel = 128;
    /// <summary>
    /// This caps how many ISO reads are queued before a sorted batch is executed, bounding memory
    /// per batch.
    /// </summary>
    private const int MaxReadSamplesPerBatch = 262144;

    public static void RenderProjection(string sourcePath, string outputPath,
        BluRayDiscParameters disc, int outputSize, bool invert,
        ToneProfile? tone, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(disc);
        // The disc and size are checked before the source image is loaded, so bad arguments fail
        // without doing I/O.
        disc.Validate(); Validate(disc, outputSize); cancellationToken.ThrowIfCancellationRequested();
        var source = BluRayImageLoader.Load(sourcePath, tone, cancellationToken);
        var geometry = new BluRayTrackGeometry(disc);
        var projection = new PixelProjection(disc, outputSize);
        // The buffer starts all zero, so any pixel never passed to SetPixel stays transparent.
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        for (var y = 0; y < outputSize; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < outputSize; x++)
            {
                if (!projection.TryGetSector(x, y, out var sector)) continue;
                var point = geometry.AtSector(sector);
                var dark = source.SampleDiscPoint(point.Xmm, point.Ymm, disc.OuterRadiusMm) < UnknownLevel;
                // Comparing dark with invert acts as XOR: when invert is true, dark areas become
                // white instead of black.
                SetPixel(pixels, (y * outputSize) + x, dark != invert ? (byte)0 : (byte)255);
            }
        }
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

    /// <summary>Draws a physical actual-format annulus using another disc's sector-to-position
    /// mapping.  Only sectors inside the drawing range are sampled from the source photo; every
    /// other pixel on the disc keeps the neutral unknown level.</summary>
    public static void RenderCalibration(string sourcePath, string outputPath,
        BluRayDiscParameters generated, BluRayDiscParameters actual,
        uint drawingStartSector, uint drawingEndSectorExclusive, int outputSize,
        bool invert, CancellationToken cancellationToken = default, ToneProfile? tone = null)
    {
        ArgumentNullException.ThrowIfNull(generated);
        generated.Validate(); Validate(actual, outputSize);
        if (drawingStartSector >= drawingEndSectorExclusive || drawingEndSectorExclusive > generated.TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(drawingEndSectorExclusive),
                "The drawing range must lie inside the generated disc.");
        cancellationToken.ThrowIfCancellationRequested();
        var source = BluRayImageLoader.Load(sourcePath, tone, cancellationToken);
        var geometry = new BluRayTrackGeometry(generated);
        // The pixel's physical sector comes from the actual disc but is located on the generated
        // disc, showing where each actual sector's content was drawn.
        var projection = new PixelProjection(actual, outputSize);
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        for (var y = 0; y < outputSize; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < outputSize; x++)
            {
                if (!projection.TryGetSector(x, y, out var sector)) continue;
                var level = UnknownLevel;
                // Sectors outside the half-open drawing range keep the gray level instead of being
                // sampled.
                if (sector >= drawingStartSector && sector < drawingEndSectorExclusive)
                {
                    var point = geometry.AtSector(sector);
                    level = source.SampleDiscPoint(point.Xmm, point.Ymm, generated.OuterRadiusMm) < UnknownLevel
                        != invert ? (byte)0 : (byte)255;
                }
                SetPixel(pixels, (y * outputSize) + x, level);
            }
        }
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

    public static void RenderReadback(string isoPath,
        string outputPath, BluRayDiscParameters actual, int outputSize,
        CancellationToken cancellationToken = default, uint drawingStartSector = 0,
        uint? drawingEndSectorExclusive = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        Validate(actual, outputSize);
        var drawingEndExclusive = drawingEndSectorExclusive ?? actual.TotalSectors;
        if (drawingStartSector >= drawingEndExclusive || drawingEndExclusive > actual.TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(drawingEndSectorExclusive),
                "The drawing range must lie inside the disc.");
        cancellationToken.ThrowIfCancellationRequested();
        using var source = new FileStream(Path.GetFullPath(isoPath), FileMode.Open,
            FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
        // The ISO must match the disc's content length exactly, so every computed offset lies
        // inside the file.
        if (source.Length != actual.ContentLength)
            throw new ArgumentException(L.F($"BD ISO 长度与总扇区数不符：需要 {actual.ContentLength:N0} 字节，实际 {source.Length:N0} 字节。"), nameof(isoPath));
        var projection = new PixelProjection(actual, outputSize);
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        // Initial capacity is the smaller of the pixel count and the batch cap.
        var samples = new List<ReadSample>(Math.Min(outputSize * outputSize, MaxReadSamplesPerBatch));
        var cells = PayloadCells.Value;
        var sectorBuffer = new byte[BluRayDiscParameters.BytesPerSector];
        // This stays outside ReadBatch so a sector already in the buffer is not reread when the
        // next batch starts in the same sector.
        var loadedSector = -1L;
        var basis = ScramblerBasis.Value;
        // This flushes queued samples, reading each needed ISO sector only when the sorted offsets
        // move into a new one.
        void ReadBatch()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sorting by offset turns scattered pixel lookups into forward reads through the file,
            // which pairs with the one-sector buffer.
            samples.Sort((left, right) => left.Offset.CompareTo(right.Offset));
            foreach (var (offset, pixel) in samples)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sector = offset / BluRayDiscParameters.BytesPerSector;
                if (sector != loadedSector)
                {
                    source.Position = sector * BluRayDiscParameters.BytesPerSector;
                    source.ReadExactly(sectorBuffer);
                    loadedSector = sector;
                }
                var sampleOffset = (int)(offset % BluRayDiscParameters.BytesPerSector);
                // The descrambling mask is keyed on the physical sector number, which is offset
                // from the ISO sector index by FirstLayer0PhysicalSector.
                var physicalSector = BluRayDiscParameters.FirstLayer0PhysicalSector + (uint)sector;
                var value = (byte)(sectorBuffer[sampleOffset]
                    ^ ScramblerByte(basis, physicalSector, sampleOffset));
                // After descrambling, only two byte values are classed as white or black; anything
                // else is drawn as the neutral gray.
                SetPixel(pixels, pixel, value == 0x44 ? (byte)255
                    : value == 0xaa ? (byte)0 : UnknownLevel);
            }
            samples.Clear();
        }
        for (var y = 0; y < outputSize; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < outputSize; x++)
            {
                if (!projection.TryGetSector(x, y, out var sector)) continue;
                if (sector < drawingStartSector || sector >= drawingEndExclusive)
                {
                    SetPixel(pixels, y * outputSize + x, UnknownLevel);
                    continue;
                }
                // The whole part of the cluster position picks the payload group, and the fraction
                // scales to a channel-bit position; 2.5 clusters gives group 2 at half of
                // ChannelBitsPerRecordingUnit.
                var groupPosition = sector / BluRayDiscParameters.SectorsPerCluster;
                var group = (uint)groupPosition;
                var channelPosition = (groupPosition - group) * BluRayDiscParameters.ChannelBitsPerRecordingUnit;
                var cell = FindNearestCell(cells, channelPosition);
                // The cell's payload offset is the byte's linear position inside its cluster, so
                // adding the group's base gives the ISO offset.
                var isoOffset = (group * (long)BluRayDiscParameters.PayloadBytesPerCluster) + cell.PayloadOffset;
                samples.Add(new ReadSample(isoOffset, (y * outputSize) + x));
                if (samples.Count == MaxReadSamplesPerBatch) ReadBatch();
            }
        }
        // This final flush handles the samples left after the last full batch.
        ReadBatch();
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

    private static void Validate(BluRayDiscParameters disc, int size)
    {
        ArgumentNullException.ThrowIfNull(disc); disc.Validate();
        // The upper bound keeps the BGRA buffer within int range: 8192² × 4 is 268,435,456 bytes.
        if (size is < 64 or > 8192) throw new ArgumentOutOfRangeException(
            nameof(size), "BD preview size must be 64..8192 pixels.");
    }
    private static void SetPixel(byte[] pixels, int pixel, byte level)
    {
        // Each pixel is four bytes in BGRA order; gray sets the three colour channels equally and
        // makes the pixel opaque.
        var offset = pixel * 4;
        pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = level;
        pixels[offset + 3] = 255;
    }
    private static void WritePng(string path, int size, byte[] pixels, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        token.ThrowIfCancellationRequested();
        // The stride is size × 4 because rows are packed BGRA with no padding.
        var source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32,
            null, pixels, size * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        var fullPath = Path.GetFullPath(path);
        // The destination folder is created if missing, and any existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        using var output = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // Cancellation is checked again after saving, but the PNG is already on disk by then.
        encoder.Save(output); token.ThrowIfCancellationRequested();
    }

    private static PayloadCell[] CreatePayloadCells()
    {
        // The mapping is built only to read nominal channel positions, so it gets a fixed
        // parameter set and a sampler that always returns 0.
        var mapping = new BluRayImagePayloadMapping(new BluRayDiscParameters(BluRayDiscParameters.SectorsPerLayer,
            1, 24, 58, 0, 0, 0, 0), static (_, _) => 0, new BluRayRunLengthMapping(false), false);
        var cells = new PayloadCell[BluRayDiscParameters.PayloadBytesPerCluster];
        for (uint sector = 0; sector < BluRayDiscParameters.SectorsPerCluster; sector++)
        {
            for (var offset = 0; offset < BluRayDiscParameters.BytesPerSector; offset++)
            {
                var index = (int)sector * BluRayDiscParameters.BytesPerSector + offset;
                cells[index] = new(mapping.GetPosition(sector, offset).NominalChannelBitPosition,
                    index);
            }
        }
        // Sorting by channel position allows FindNearestCell to binary-search the table.
        Array.Sort(cells, static (left, right) => left.ChannelPosition.CompareTo(right.ChannelPosition));
        return cells;
    }
    /// <summary>
    /// Binary search finds the first cell at or after the channel position, then steps back if the
    /// previous cell is strictly closer. With cells at 10 and 20, channel 14 returns 10, and a tie
    /// at 15 returns 20.
    /// </summary>
    private static PayloadCell FindNearestCell(PayloadCell[] cells, double channel)
    {
        var low = 0;
        var high = cells.Length - 1;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (cells[middle].ChannelPosition < channel) low = middle + 1;
            else high = middle;
        }
        if (low > 0 && channel - cells[low - 1].ChannelPosition
            < cells[low].ChannelPosition - channel)
            low--;
        return cells[low];
    }
    /// <summary>
    /// Entry 15 holds the zero-seed mask, and entries 0 to 14 hold each seed bit's mask XORed with
    /// it. The per-sector mask can then be assembled without generating it for every sector.
    /// </summary>
    private static byte[][] CreateScramblerBasis()
    {
        var basis = new byte[16][];
        basis[15] = BluRayScrambler.CreateMask(0, BluRayDiscParameters.BytesPerSector);
        for (var bit = 0; bit < 15; bit++)
        {
            // Seed bit bit+5 corresponds to physical-sector bit bit+5, which matches the shift in
            // ScramblerByte.
            basis[bit] = BluRayScrambler.CreateMask(1u << (bit + 5), BluRayDiscParameters.BytesPerSector);
            for (var offset = 0; offset < basis[bit].Length; offset++)
                basis[bit][offset] ^= basis[15][offset];
        }
        return basis;
    }
    private static byte ScramblerByte(byte[][] basis, uint physicalSector, int offset)
    {
        var value = basis[15][offset];
        // Starting from the zero-seed byte, this XORs in the difference byte for each set bit
        // among physical-sector bits 5 to 19, clearing the lowest set bit each step.
        for (var high = (physicalSector >> 5) & 0x7fff; high != 0; high &= high - 1)
            value ^= basis[BitOperations.TrailingZeroCount(high)][offset];
        return value;
    }
}
