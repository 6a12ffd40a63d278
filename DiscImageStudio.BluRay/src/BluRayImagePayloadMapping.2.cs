/*
 * Converts a Gray8 raster, or a caller's luminance function, into Blu-ray payload bytes. Each
 * byte's offset inside a 32-sector cluster becomes a fractional sector position, the track
 * geometry turns that into disc coordinates, the image is sampled there, and the luminance mapping
 * turns samples into recorded bytes. FillScrambledPayload works one 2048-byte sector at a time,
 * TryFillScrambledCluster fills a whole 65536-byte cluster and reuses samples, and GetPosition
 * reports where a single byte lands. All of them share the offset formula kept in PayloadLayout,
 * which GetPositionCore repeats and must stay identical to.
 */
using System.Runtime.Intrinsics;

namespace DiscImageStudio.BluRay;

/// <summary>
/// Samples a deterministic Gray8 image through the native Blu-ray geometry.
/// </summary>
public sealed class BluRayImagePayloadMapping : IBluRayBatchPayloadMapping
{
    private readonly BluRayDiscParameters _disc;
    private readonly Func<double, double, byte> _sampleLuminance;
    private readonly IBluRayLuminanceMapping _mapping;
    private readonly BluRayTrackGeometry _geometry;
    private readonly bool _supportsParallelGeneration;
    private readonly BluRayGray8Raster? _raster;
    /// <summary>
    /// Pixels per millimetre. Only the raster constructor sets it, so it stays 0 when a plain
    /// sampling function is supplied.
    /// </summary>
    private readonly double _rasterScale;

    /// <summary>Maps pixel intensities to recorded luminance values.</summary>
    public BluRayImagePayloadMapping(BluRayDiscParameters disc, BluRayGray8Raster raster,
        IBluRayLuminanceMapping mapping)
        : this(disc, CreateRasterSampler(disc, raster), mapping, allowParallelSampling: true)
    {
        _raster = raster;
        // Scales the disc diameter onto the larger raster side: a 4000-pixel-wide raster on a 60
        // mm outer radius gives 4000 / 120 ≈ 33.3 pixels per mm.
        _rasterScale = Math.Max(raster.Width, raster.Height) /
            (2.0 * disc.OuterRadiusMm);
    }

    /// <summary>
    /// Parallel generation needs the raster constructor or allowParallelSampling, a run-length
    /// mapping, and a disc that equals the one this mapping was built for.
    /// </summary>
    internal bool CanGenerateInParallel(BluRayDiscParameters disc) =>
        _supportsParallelGeneration && _disc == disc;

    bool IBluRayBatchPayloadMapping.CanGenerateInParallel(BluRayDiscParameters disc) =>
        CanGenerateInParallel(disc);

    bool IBluRayBatchPayloadMapping.TryFillScrambledCluster(BluRayDiscParameters disc,
        uint firstSector, Span<byte> destination, CancellationToken cancellationToken) =>
        TryFillScrambledCluster(disc, firstSector, destination, cancellationToken);

    /// <summary>
    /// Fills one 64 KiB table-order cluster, reusing a sampled pixel value while the
    /// track stays within its travel margin.
    /// Returning false means the cluster must be filled through the per-sector path.
    /// </summary>
    internal bool TryFillScrambledCluster(BluRayDiscParameters disc, uint firstSector,
        Span<byte> destination, CancellationToken cancellationToken)
    {
        // Falls back to the per-sector path unless every condition holds, including a reuse safety
        // margin below one sixteenth of a pixel. At 33.3 pixels per mm, one pixel is 0.03 mm, so
        // the margin must stay under about 0.0019 mm.
        if (_raster is not { } raster || _mapping is not BluRayRunLengthMapping ||
            disc != _disc || !_geometry.SupportsPixelReuse ||
            _geometry.PixelReuseSafetyMarginMm >= 1.0 / (_rasterScale * 16.0))
        {
            return false;
        }

        // These argument checks run only after the fallback checks pass, so a misaligned request
        // on a mapping that cannot reuse pixels returns false instead of throwing.
        if (firstSector % 32 != 0 ||
            firstSector >= disc.TotalSectors || destination.Length != 32 * 2048)
        {
            throw new ArgumentException("A complete aligned image cluster is required.");
        }

        // Start of the cluster in the same units as the ChannelOffsets table. Dividing by 30066.75
        // gives AtSector's unit, and 962136 / 30066.75 = 32, so one cluster spans exactly 32
        // sectors.
        var firstFrame = (double)(firstSector / 32 * 962_136UL);
        var safety = _geometry.PixelReuseSafetyMarginMm;
        var bitWidth = _geometry.MillimetresPerChannelBit;
        var minimumRadius = 1.0 / _disc.InnerRadiusMm;
        var maximumTravel = 4.0 * safety / _disc.InnerRadiusMm + 1.4210854715202004e-14;
        // Negative infinity forces a sample on the first byte, so the initial 0xFF is always
        // overwritten.
        var previousEnd = double.NegativeInfinity;
        byte value = 0xFF;
        var physicalOrder = PayloadLayout.PhysicalOrder;
        var channelOffsets = PayloadLayout.ChannelOffsets;
        // Walking the bytes in ascending channel offset keeps previousEnd moving forward along the
        // track. Writing each byte by arrayIndex keeps the destination in table order.
        for (var i = 0; i < physicalOrder.Length; i++)
        {
            // Checks for cancellation once every 1024 bytes instead of on every byte.
            if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            var arrayIndex = physicalOrder[i];
            var channel = channelOffsets[arrayIndex];
            if (channel >= previousEnd)
            {
                var point = _geometry.AtSector((firstFrame + channel) / 30066.75);
                var (cosine, sine) = _geometry.UnitTangent(point.Xmm, point.Ymm, point.RadiusMm);
                value = raster.SampleWithTravelMargin(point.Xmm, point.Ymm,
                    _rasterScale, cosine, sine, minimumRadius, safety,
                    maximumTravel, out var travel);
                // Converts the reported travel from millimetres into offset units and caps it at
                // the cluster end. For example, a travel of 0.01 mm at 0.0001 mm per bit lets the
                // next 100 units reuse the current value.
                previousEnd = Math.Min(962_136.0,
                    channel + travel / bitWidth);
            }
            destination[arrayIndex] = value;
        }
        ((BluRayRunLengthMapping)_mapping).MapLuminances(destination);
        return true;
    }

    /// <summary>Maps pixel intensities through a caller-supplied geometry function.</summary>
    public BluRayImagePayloadMapping(BluRayDiscParameters disc,
        Func<double, double, byte> sampleLuminance, IBluRayLuminanceMapping mapping,
        bool allowParallelSampling = false)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(sampleLuminance);
        ArgumentNullException.ThrowIfNull(mapping);
        disc.Validate();
        _disc = disc;
        _sampleLuminance = sampleLuminance;
        _mapping = mapping;
        _geometry = new BluRayTrackGeometry(disc);
        // Parallel generation is allowed only for run-length mappings, matching the condition
        // TryFillScrambledCluster also requires.
        _supportsParallelGeneration = allowParallelSampling && mapping is BluRayRunLengthMapping;
    }

    private static Func<double, double, byte> CreateRasterSampler(
        BluRayDiscParameters disc, BluRayGray8Raster raster)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(raster);
        // Runs while the arguments are evaluated for the constructor chain, so a null raster
        // throws here before the main constructor's checks.
        return (x, y) => raster.SampleDiscPoint(x, y, disc.OuterRadiusMm);
    }

    /// <summary>Locates one raw drawing byte on the table-reordered disc track.</summary>
    public BluRayPayloadBytePosition GetPosition(uint sector, int byteOffset)
    {
        if (sector >= _disc.TotalSectors) throw new ArgumentOutOfRangeException(nameof(sector));
        if (byteOffset is < 0 or >= BluRayDiscParameters.BytesPerSector)
        {
            throw new ArgumentOutOfRangeException(nameof(byteOffset));
        }

        // The physical sector number is only passed through into the result. The position itself
        // depends only on the logical sector.
        var physicalSector = _disc.GetPhysicalSectorNumber(sector);
        return GetPositionCore(sector, byteOffset, physicalSector);
    }

    private BluRayPayloadBytePosition GetPositionCore(uint sector, int byteOffset,
        uint physicalSector)
    {
        // Sectors sit at a 2052-byte stride within the cluster grid, which is then read as
        // 216-byte rows.
        var scrambledByte = checked((int)(sector % 32)) * 2052 + byteOffset;
        var row = scrambledByte / 216;
        var column = scrambledByte % 216;
        var deinterleavedByte = 2 * column + row % 2;
        // Adding 152 keeps the left side non-negative before the modulo. column * 3 % 152 already
        // lies in 0..151.
        var blockByte = (row / 2 + 152 - column * 3 % 152) % 152;
        // Inserts one extra byte after every 38 block bytes.
        var frameByte = blockByte + blockByte / 38;
        var channelBit = frameByte * 8 + 4;
        // Adds no sync bits before channel bit 25, then one for bit 25 and one more every 45 bits
        // after it.
        int syncBits = channelBit < 25 ? 0 : 1 + (channelBit - 25) / 45;
        // Sector 0, byte 0 traces as row 0, column 0, block byte 0, channel bit 4, giving 2760 +
        // 30 + 6 = 2796. Byte 216 moves to row 1 and deinterleaved byte 1, giving 2760 + 1932 + 30
        // + 6 = 4728.
        var channelFrame = (double)(sector / 32 * 962_136UL + 2760UL) +
            deinterleavedByte * 1932 + 30L + (channelBit + syncBits) * 1.5;
        var physicalClock = channelFrame / 30066.75;
        return new BluRayPayloadBytePosition(sector, byteOffset, physicalSector,
            deinterleavedByte, blockByte, frameByte, channelFrame,
            _geometry.AtSector(physicalClock));
    }

    /// <summary>Fills one physically reordered raw-drawing byte range.</summary>
    public void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination)
    {
        if (destination.Length != 2048)
        {
            throw new ArgumentException("A Blu-ray payload contains exactly 2048 bytes.",
                nameof(destination));
        }
        if (context.Disc != _disc || context.Sector >= _disc.TotalSectors ||
            context.PhysicalSectorNumber != _disc.GetPhysicalSectorNumber(context.Sector))
        {
            throw new ArgumentException("Sector context does not match the image mapping's disc and address.",
                nameof(context));
        }

        if (_mapping is BluRayRunLengthMapping runLength)
        {
            // Selects this sector's 2048 entries from the cluster-wide table, which holds offsets
            // relative to the cluster start.
            var offsets = PayloadLayout.ChannelOffsets.AsSpan(
                checked((int)(context.Sector % 32)) * 2048, 2048);
            var scramblingFrame = (double)(context.Sector / 32 * 962_136UL);
            var i = 0;
            if (_geometry.SupportsFourPointSampling)
            {
                // 2048 is divisible by 4, so this loop consumes every byte and the scalar loop
                // below runs only when four-point sampling is unsupported.
                for (; i <= destination.Length - 4; i += 4)
                {
                    var clocks = (Vector256.Create(
                        scramblingFrame) + Vector256.Create(
                        offsets[i], offsets[i + 1],
                        offsets[i + 2], offsets[i + 3]))
                        / Vector256.Create(30066.75);
                    var (radii, clockAngles) = _geometry.AtSectorsFour(clocks);
                    for (var lane = 0; lane < 4; lane++)
                    {
                        var radius = radii.GetElement(lane);
                        var clockAngle = clockAngles.GetElement(lane);
                        var trackAngle = Math.Cos(clockAngle);
                        var radialAngle = Math.Sin(clockAngle);
                        var x = radius * trackAngle;
                        var y = radius * radialAngle;
                        // With a raster, bytes are sampled directly with the stored scale.
                        // Otherwise the caller's function is used.
                        destination[i + lane] = _raster is not null
                            ? _raster.SampleWithScale(x, y, _rasterScale)
                            : _sampleLuminance(x, y);
                    }
                }
            }
            for (; i < destination.Length; i++)
            {
                var position = scramblingFrame + offsets[i];
                var clock = position / 30066.75;
                var sampledPoint = _geometry.AtSector(clock);
                destination[i] = _sampleLuminance(sampledPoint.Xmm, sampledPoint.Ymm);
            }
            // Converts the raw samples into recorded bytes in place.
            runLength.MapLuminances(destination);
            return;
        }

        // Mappings other than run-length receive the full byte position, so each byte is
        // recomputed through GetPositionCore.
        for (var i = 0; i < destination.Length; i++)
        {
            var sampledPosition = GetPositionCore(context.Sector, i,
                context.PhysicalSectorNumber);
            var luminance = _sampleLuminance(sampledPosition.TrackPoint.Xmm,
                sampledPosition.TrackPoint.Ymm);
            destination[i] = _mapping.Map(luminance, sampledPosition);
        }
    }

    private static class PayloadLayout
    {
        /// <summary>
        /// Must stay declared before PhysicalOrder, because static fields initialize in textual
        /// order and CreatePhysicalOrder sorts by reading ChannelOffsets.
        /// </summary>
        internal static readonly double[] ChannelOffsets = CreateChannelOffsets();
        internal static readonly int[] PhysicalOrder = CreatePhysicalOrder();

        /// <summary>
        /// Indices 0..65535 sorted by track position, so walking this array follows the spiral
        /// through the cluster.
        /// </summary>
        private static int[] CreatePhysicalOrder()
        {
            var order = Enumerable.Range(0, 32 * 2048).ToArray();
            Array.Sort(order, (left, right) =>
                ChannelOffsets[left].CompareTo(ChannelOffsets[right]));
            return order;
        }

        private static double[] CreateChannelOffsets()
        {
            var result = new double[32 * 2048];
            for (var scrambledSector = 0; scrambledSector < 32;
                scrambledSector++)
            {
                for (var byteOffset = 0; byteOffset < 2048;
                    byteOffset++)
                {
                    var scrambledByte = scrambledSector * 2052 + byteOffset;
                    var row = scrambledByte / 216;
                    var column = scrambledByte % 216;
                    var deinterleavedByte = 2 * column + row % 2;
                    var blockByte = (row / 2 + 152 - column * 3 % 152) % 152;
                    var channelBit = (blockByte + blockByte / 38) * 8 + 4;
                    int syncBits = channelBit < 25 ? 0 : 1 + (channelBit - 25) / 45;
                    // The same formula as GetPositionCore, without the per-cluster base. Changing
                    // either formula without the other would make the two fill paths disagree with
                    // GetPosition.
                    result[scrambledSector * 2048 + byteOffset] =
                        2760 + deinterleavedByte * 1932 + 30 + (channelBit + syncBits) * 1.5;
                }
            }
            return result;
        }
    }
}
