/*
 * Renders square grayscale PNG previews of a disc's top surface, working pixel by pixel. A nested
 * projection maps each pixel inside the ring between the inner and outer radius to a fractional
 * sector along the spiral track. Pixels outside that ring are never written, so they stay fully
 * transparent. The projection and calibration paths sample a source image at the track point, with
 * calibration laying the generated disc's track over the actual disc's layout. The readback path
 * reads the ISO byte at each pixel's payload position, descrambles it and classifies it. Payload
 * cells and scrambler masks are built lazily once and shared by all calls.
 */
using System.IO;
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiscImageStudio.BluRay;
using DiscImageStudio.BluRay.Encoding;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using static System.Math;

namespace DiscImageStudio.Services;

/// <summary>Renders truthful Blu-ray top-surface preview PNGs from source, generated ISO, and actual ISO data.</summary>
public static class BluRayPreviewRenderer
{
    /// <summary>
    /// Serves both as the threshold (raster samples below it count as collector) and as the
    /// mid-gray used for pixels outside the drawing range or holding undecodable bytes.
    /// </summary>
    private const byte UnknownLevel = 128;
    /// <summary>
    /// Caps how many pending reads are held before they are sorted and serviced, which bounds
    /// memory for large previews.
    /// </summary>
    private const int MaxReadSamplesPerBatch = 262144;
    private const int SectorBytes = 2048;
    private const int SectorsPerCluster = 32;
    /// <summary>
    /// Equals SectorsPerCluster times SectorBytes (32 × 2048), so CreatePayloadCells fills every
    /// entry exactly once.
    /// </summary>
    private const int ClusterBytes = 65536;
    private const double ChannelBitsPerCluster = 962136;
    /// <summary>
    /// Added to the ISO's sector index to form the physical sector number that selects the
    /// scrambler mask.
    /// </summary>
    private const uint FirstDataSector = 1048576;

    /// <summary>
    /// A nominal channel-bit position within a cluster, paired with the byte offset in the cluster
    /// that lands there.
    /// </summary>
    private readonly record struct PayloadCell(double ChannelPosition, int PayloadOffset);
    /// <summary>
    /// An absolute byte offset in the ISO, paired with the flat index of the pixel that byte
    /// colours.
    /// </summary>
    private readonly record struct ReadSample(long Offset, int Pixel);

    private static readonly Lazy<PayloadCell[]> PayloadCells = new(CreatePayloadCells);
    private static readonly Lazy<byte[][]> ScramblerBasis = new(CreateScramblerBasis);

    public static void RenderProjection(string sourcePath, string outputPath, BluRayDiscParameters disc,
        int outputSize, bool invert, ToneProfile? tone, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        Validate(disc, outputSize);
        cancellationToken.ThrowIfCancellationRequested();
        var raster = BluRayImageLoader.Load(sourcePath, tone, cancellationToken);
        var geometry = new BluRayTrackGeometry(disc);
        var projection = new PixelProjection(disc, outputSize);
        // Checked multiplication; at the 8192 maximum this is 268,435,456 bytes, which still fits
        // an int.
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        for (int py = 0; py < outputSize; py++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int px = 0; px < outputSize; px++)
            {
                if (!projection.TryGetSector(px, py, out double sector)) continue;
                var point = geometry.AtSector(sector);
                bool collector = raster.SampleDiscPoint(point.Xmm, point.Ymm, disc.OuterRadiusMm) < UnknownLevel;
                // XOR of collector and invert: a collector pixel is black unless inverted, and a
                // non-collector pixel is white unless inverted.
                SetPixel(pixels, py * outputSize + px, collector != invert ? (byte)0 : (byte)255);
            }
        }
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

/// <summary>
/// Pixels are laid out by the actual disc's projection, but the image is sampled along the
/// generated disc's track, showing where the generated drawing lands on the actual disc.
/// </summary>
public static void RenderCalibration(string sourcePath, string outputPath, BluRayDiscParameters generated,
    BluRayDiscParameters actual, uint drawingStartSector, uint drawingEndSectorExclusive, int outputSize,
    bool invert, CancellationToken cancellationToken = default, ToneProfile? tone = null)
{
        ArgumentNullException.ThrowIfNull(generated);
        generated.Validate();
        Validate(actual, outputSize);
        // The range is checked against the generated disc; actual-disc sectors outside it stay
        // gray.
        if (drawingStartSector >= drawingEndSectorExclusive || drawingEndSectorExclusive > generated.TotalSectors)
        {
            throw new ArgumentOutOfRangeException(nameof(drawingEndSectorExclusive), "The drawing range must lie inside the generated disc.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var raster = BluRayImageLoader.Load(sourcePath, tone, cancellationToken);
        var generatedGeometry = new BluRayTrackGeometry(generated);
        var projection = new PixelProjection(actual, outputSize);
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        for (int py = 0; py < outputSize; py++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int px = 0; px < outputSize; px++)
            {
                if (!projection.TryGetSector(px, py, out double sector)) continue;
                byte level = UnknownLevel;
                if (sector >= drawingStartSector && sector < drawingEndSectorExclusive)
                {
                    var point = generatedGeometry.AtSector(sector);
                    bool collector = raster.SampleDiscPoint(point.Xmm, point.Ymm, generated.OuterRadiusMm) < UnknownLevel;
                    level = (byte)(collector != invert ? 0 : 255);
                }
                SetPixel(pixels, py * outputSize + px, level);
            }
        }
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

    public static void RenderReadback(string isoPath, string outputPath, BluRayDiscParameters actual, int outputSize,
        CancellationToken cancellationToken = default, uint drawingStartSector = 0,
        uint? drawingEndSectorExclusive = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        Validate(actual, outputSize);
        // When no end is given, the drawing covers the whole disc.
        uint drawingEnd = drawingEndSectorExclusive ?? actual.TotalSectors;
        if (drawingStartSector >= drawingEnd || drawingEnd > actual.TotalSectors)
        {
            throw new ArgumentOutOfRangeException(nameof(drawingEndSectorExclusive), "The drawing range must lie inside the disc.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A buffer size of 1 turns off FileStream buffering; the method keeps its own one-sector
        // buffer instead.
        using var source = new FileStream(Path.GetFullPath(isoPath), FileMode.Open, FileAccess.Read, FileShare.Read, 1,
            FileOptions.RandomAccess);
        // The file length must match exactly before any offset is derived from sector numbers.
        if (source.Length != actual.ContentLength)
        {
            throw new ArgumentException(L.F($"BD ISO 长度与总扇区数不符：需要 {actual.ContentLength:N0} 字节，实际 {source.Length:N0} 字节。"),
                nameof(isoPath));
        }
        var projection = new PixelProjection(actual, outputSize);
        var pixels = new byte[checked(outputSize * outputSize * 4)];
        var samples = new List<ReadSample>(Min(outputSize * outputSize, MaxReadSamplesPerBatch));
        var cells = PayloadCells.Value;
        var sectorBuffer = new byte[SectorBytes];
        // -1 matches no sector, so the first sample always triggers a read.
        long loadedSector = -1;
        var basis = ScramblerBasis.Value;
        void ReadBatch()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sorting by offset makes reads move forward through the file, and samples in the same
            // sector reuse the loaded buffer.
            samples.Sort((left, right) => left.Offset.CompareTo(right.Offset));
            foreach (var sample in samples)
            {
                cancellationToken.ThrowIfCancellationRequested();
                long readSector = sample.Offset / SectorBytes;
                if (readSector != loadedSector)
                {
                    source.Position = readSector * SectorBytes;
                    source.ReadExactly(sectorBuffer);
                    loadedSector = readSector;
                }
                int offset = (int)(sample.Offset % SectorBytes);
                uint physicalSector = FirstDataSector + (uint)readSector;
                // XOR with the mask byte for this physical sector and offset undoes the
                // scrambling.
                byte decoded = (byte)(sectorBuffer[offset] ^ ScramblerByte(basis, physicalSector, offset));
                // 0x44 maps to white and 0xAA to black; any other value is shown as gray.
                byte level = decoded == 0x44 ? (byte)255 : decoded == 0xAA ? (byte)0 : UnknownLevel;
                SetPixel(pixels, sample.Pixel, level);
            }
            samples.Clear();
        }
        for (int py = 0; py < outputSize; py++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int px = 0; px < outputSize; px++)
            {
                if (!projection.TryGetSector(px, py, out double sector))
                    continue;
                if (sector < drawingStartSector || sector >= drawingEnd)
                {
                    SetPixel(pixels, py * outputSize + px, UnknownLevel);
                    continue;
                }
                // Example: sector 100.5 gives cluster position 3.140625, so cluster 3 and channel
                // 0.140625 × 962136 = 135300.375 bits. The nearest cell's payload offset is then
                // added to 3 × 65536.
                double clusterPosition = sector / SectorsPerCluster;
                uint cluster = (uint)clusterPosition;
                double channel = (clusterPosition - cluster) * ChannelBitsPerCluster;
                var cell = FindNearestCell(cells, channel);
                long offset = cluster * (long)ClusterBytes + cell.PayloadOffset;
                samples.Add(new ReadSample(offset, py * outputSize + px));
                if (samples.Count == MaxReadSamplesPerBatch) ReadBatch();
            }
        }
        ReadBatch();
        WritePng(outputPath, outputSize, pixels, cancellationToken);
    }

    private static void Validate(BluRayDiscParameters disc, int size)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        // Preview sizes outside 64..8192 pixels are rejected.
        if (size is < 64 or > 8192)
            throw new ArgumentOutOfRangeException(nameof(size), "BD preview size must be 64..8192 pixels.");
    }

    private static void SetPixel(byte[] pixels, int pixel, byte level)
    {
        int offset = pixel * 4;
        // BGRA layout: equal blue, green and red give gray, and alpha is set opaque.
        pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = level;
        pixels[offset + 3] = 255;
    }

    private static void WritePng(string path, int size, byte[] pixels, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        token.ThrowIfCancellationRequested();
        // The stride is one row of 4-byte pixels; 96 dpi is recorded only as metadata.
        var source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // FileMode.Create overwrites an existing file.
        using var stream = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
        // Cancellation seen here surfaces after the PNG has already been saved.
        token.ThrowIfCancellationRequested();
    }

    private static PayloadCell[] CreatePayloadCells()
    {
        // Only nominal channel positions are read from this mapping, so its pixel callback returns
        // a constant 0.
        var layout = new BluRayImagePayloadMapping(new BluRayDiscParameters(12219392, 1, 24, 58, 0), (_, _) => 0,
            new BluRayRunLengthMapping(false), bitReversed: false);
        var cells = new PayloadCell[ClusterBytes];
        for (uint sector = 0; sector < SectorsPerCluster; sector++)
        {
            for (int offset = 0; offset < SectorBytes; offset++)
            {
                int payloadOffset = (int)sector * SectorBytes + offset;
                cells[payloadOffset] = new PayloadCell(layout.GetPosition(sector, offset).NominalChannelBitPosition, payloadOffset);
            }
        }
        // Sorting by channel position lets FindNearestCell binary-search the array.
        Array.Sort(cells, (left, right) => left.ChannelPosition.CompareTo(right.ChannelPosition));
        return cells;
    }

    /// <summary>
    /// Finds the first cell at or after the channel, then steps back if the previous cell is
    /// strictly closer; ties go to the later cell. Channels past either end resolve to the end
    /// cell.
    /// </summary>
    private static PayloadCell FindNearestCell(PayloadCell[] cells, double channel)
    {
        int lo = 0, hi = cells.Length - 1;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (cells[mid].ChannelPosition < channel) lo = mid + 1; else hi = mid;
        }
        if (lo > 0 && channel - cells[lo - 1].ChannelPosition < cells[lo].ChannelPosition - channel) lo--;
        return cells[lo];
    }

    /// <summary>
    /// Entry 15 is the mask for seed 0. Each entry 0..14 holds the mask for the single seed bit
    /// bit+5, XORed with that seed-0 mask, so it stores only what that bit changes.
    /// </summary>
    private static byte[][] CreateScramblerBasis()
    {
        var basis = new byte[16][];
        basis[15] = BluRayScrambler.CreateMask(0, SectorBytes);
        for (int bit = 0; bit < 15; bit++)
        {
            basis[bit] = BluRayScrambler.CreateMask(1u << (bit + 5), SectorBytes);
            for (int offset = 0; offset < basis[bit].Length; offset++) basis[bit][offset] ^= basis[15][offset];
        }
        return basis;
    }

    /// <summary>
    /// Takes bits 5..19 of the physical sector and XORs the base mask with the delta of each set
    /// bit. Example: sector 1048576 + 64 gives (&gt;&gt;5) 32770, masked to 2, so only basis[1]
    /// (seed 1 &lt;&lt; 6) is applied.
    /// </summary>
    private static byte ScramblerByte(byte[][] basis, uint physicalSector, int offset)
    {
        byte mask = basis[15][offset];
        uint frameGroups = (physicalSector >> 5) & 0x7FFF;
        // bits &= bits - 1 clears the lowest set bit, so the loop runs once per set bit.
        for (uint bits = frameGroups; bits != 0; bits &= bits - 1)
            mask ^= basis[BitOperations.TrailingZeroCount(bits)][offset];
        return mask;
    }

    /// <summary>
    /// Inverts the spiral layout: from a pixel's radius and angle it finds the nearest track turn,
    /// then converts arc length from the inner radius into a sector.
    /// </summary>
    private sealed class PixelProjection
    {
        private const double UnitCircleCircumferenceMicrometers = 6283.185307179586;

        private readonly BluRayDiscParameters _disc;
        private readonly int _size;
        private readonly double _mmPerPixel, _growth, _innerPrimitive, _sectorsPerMm, _angleOffset;

        internal PixelProjection(BluRayDiscParameters disc, int size)
        {
            _disc = disc;
            _size = size;
            // Millimetres per pixel across the full diameter; for example, radius 60 mm at 1200
            // pixels gives 0.1.
            _mmPerPixel = disc.OuterRadiusMm * 2 / size;
            var geometry = new BluRayTrackGeometry(disc);
            // Radius gained per radian of turn, in millimetres: the pitch in micrometres divided
            // by 2π·1000.
            _growth = geometry.EffectiveTrackPitchMicrometers / UnitCircleCircumferenceMicrometers;
            _innerPrimitive = Primitive(disc.InnerRadiusMm);
            _sectorsPerMm = disc.TotalSectors / geometry.TrackLengthPerLayerMm;
            // The start angle is reduced modulo 360 and then converted to radians.
            _angleOffset = disc.StartAngleDegrees % 360 * PI / 180;
        }

        internal bool TryGetSector(int pixelX, int pixelY, out double sector)
        {
            double x = (pixelX + 0.5 - _size / 2.0) * _mmPerPixel;
            // Uses pixel centres; y is flipped so that up is positive.
            double y = (_size / 2.0 - pixelY - 0.5) * _mmPerPixel;
            double radius = Sqrt(x * x + y * y);
            sector = 0;
            if (radius < _disc.InnerRadiusMm || radius >= _disc.OuterRadiusMm) return false;
            // The track's angle falls as its radius grows. The difference between the pixel's
            // angle and this phase equals (r − r′)/growth, where r′ is a turn through that angle.
            // IEEERemainder picks the nearest such turn, within half a pitch.
            double turnPhase = _angleOffset - (radius - _disc.InnerRadiusMm) / _growth;
            double wrapped = IEEERemainder(Atan2(y, x) - turnPhase, 2 * PI);
            double baseRadius = radius - wrapped * _growth;
            // Snapping can move the radius just outside the ring near either edge.
            if (baseRadius < _disc.InnerRadiusMm || baseRadius >= _disc.OuterRadiusMm) return false;
            // The clamp upper bound is just below TotalSectors, so the result always satisfies the
            // exclusive sector-range checks in the render methods.
            sector = Clamp((Primitive(baseRadius) - _innerPrimitive) * _sectorsPerMm, 0, BitDecrement(_disc.TotalSectors));
            return true;
        }

        /// <summary>
        /// Arc length of an Archimedean spiral r = growth·θ from the centre out to the given
        /// radius.
        /// </summary>
        private double Primitive(double radius)
            => (radius * Sqrt(radius * radius + _growth * _growth)
                + _growth * _growth * Asinh(radius / _growth)) / (2 * _growth);
    }
}
