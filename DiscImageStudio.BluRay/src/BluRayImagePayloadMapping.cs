/*
 * Decides every image-payload byte from a picture. Each byte's place in the recorded channel-bit
 * stream comes from precomputed offsets within its cluster, becomes a point on the track spiral
 * through BluRayTrackGeometry, is sampled for luminance and is then turned into a payload byte by
 * the luminance mapping. FillScrambledPayload works one sector at a time, vectorising track
 * positions when the geometry allows; TryFillScrambledCluster fills a whole cluster in physical
 * order and reuses one raster sample until the spiral might leave its cell. GetPosition exposes
 * the same arithmetic for single bytes, and raster-backed instances may clip sampling to an
 * annulus that reads as 255 outside.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Threading;
using DiscImageStudio.BluRay.Encoding;

namespace DiscImageStudio.BluRay;

/// <summary>Maps luminance from a caller-supplied disc coordinate sampler into every image payload byte.</summary>
public sealed class BluRayImagePayloadMapping : IBluRayBatchPayloadMapping
{
    /// <summary>
    /// Offsets depend only on a byte's index within its cluster, so they are computed once and
    /// shared by every instance and cluster.
    /// </summary>
    private static class PayloadLayout
    {
        private static int[] CreatePhysicalOrder()
        {
            int[] order = Enumerable.Range(0, BluRayDiscParameters.PayloadBytesPerCluster).ToArray();
            // Payload byte indices sorted by increasing channel-bit offset, the order in which the
            // track passes them.
            Array.Sort(order, (left, right) => ChannelOffsets[left].CompareTo(ChannelOffsets[right]));
            return order;
        }

        private static double[] CreateChannelOffsets()
        {
            double[] offsets = new double[BluRayDiscParameters.PayloadBytesPerCluster];
            for (int logicalSector = 0; logicalSector < BluRayDiscParameters.SectorsPerCluster; logicalSector++)
            {
                for (int byteOffset = 0; byteOffset < BluRayDiscParameters.BytesPerSector; byteOffset++)
                {
                    // Mirrors GetPositionCore without the cluster base: index 0 gives codeword 0,
                    // symbol 0, frame 0, raw symbol 4 and no sync rows, so RunInChannelBits + 30 +
                    // 6; index 217 gives codeword 1, symbol 1, frame 3, LDC column 149, ECC column
                    // 152, raw symbol 1220 and 27 sync rows.
                    int indexInSector = logicalSector * BluRayEdc.DataFrameBytes + byteOffset;
                    int codeword = indexInSector / 216;
                    int symbol = indexInSector % 216;
                    int recordingFrame = 2 * symbol + codeword % 2;
                    int ldcColumn = (codeword / 2 + 152 - symbol * 3 % 152) % 152;
                    // One extra column is counted for every 38 LDC columns before this one.
                    int eccColumn = ldcColumn + ldcColumn / 38;
                    int rawSymbol = eccColumn * 8 + 4;
                    // Raw symbols below 25 come before the first sync row; after that one more row
                    // is counted every 45.
                    int syncRows = rawSymbol < 25 ? 0 : 1 + (rawSymbol - 25) / 45;
                    offsets[logicalSector * BluRayDiscParameters.BytesPerSector + byteOffset] = BluRayRecordingUnitEncoder.RunInChannelBits
                        + recordingFrame * BluRayRecordingFrameEncoder.ChannelBitsPerFrame
                        + 2 * 15 + (rawSymbol + syncRows) * 1.5;
                }
            }
            return offsets;
        }

        /// <summary>
        /// Declared before PhysicalOrder because static fields initialise in textual order and
        /// CreatePhysicalOrder reads ChannelOffsets.
        /// </summary>
        internal static readonly double[] ChannelOffsets = CreateChannelOffsets();
        internal static readonly int[] PhysicalOrder = CreatePhysicalOrder();
    }

    private readonly BluRayDiscParameters _disc;
    private readonly Func<double, double, byte> _sampleLuminance;
    private readonly IBluRayLuminanceMapping _mapping;
    private readonly BluRayTrackGeometry _geometry;
    /// <summary>
    /// True only when parallel sampling was allowed and the mapping is BluRayRunLengthMapping.
    /// </summary>
    private readonly bool _supportsParallelGeneration;
    /// <summary>
    /// Non-null only for raster-built instances, enabling the direct raster paths that skip the
    /// delegate.
    /// </summary>
    private readonly BluRayGray8Raster? _raster;
    /// <summary>
    /// Pixels per millimetre, the same value SampleDiscPoint derives, so direct sampling matches
    /// the delegate.
    /// </summary>
    private readonly double _rasterScale;
    /// <summary>
    /// Set only by the annulus constructor; squared bounds serve cheap comparisons and plain radii
    /// serve distances.
    /// </summary>
    private readonly bool _clipRasterAnnulus;
    private readonly double _minimumRadiusSquared;
    private readonly double _maximumRadiusSquared;
    private readonly double _minimumRadius;
    private readonly double _maximumRadius;

    /// <summary>Initialises image mapping from an in-memory Gray8 raster.</summary>
    public BluRayImagePayloadMapping(BluRayDiscParameters disc, BluRayGray8Raster raster, IBluRayLuminanceMapping mapping)
        : this(disc, CreateRasterSampler(disc, raster), mapping, allowParallelSampling: true)
    {
        // Parallel sampling is allowed here because a raster sampler depends only on its
        // coordinates.
        _raster = raster;
        _rasterScale = Math.Max(raster.Width, raster.Height) / (2 * disc.OuterRadiusMm);
    }

    internal BluRayImagePayloadMapping(
        BluRayDiscParameters disc,
        BluRayGray8Raster raster,
        IBluRayLuminanceMapping mapping,
        double minimumRadiusSquared,
        double maximumRadiusSquared)
        : this(disc, raster, mapping)
    {
        // Requires finite bounds with 0 ≤ minimum < maximum, in mm²; an annulus from 20 to 58 mm
        // is passed as 400 and 3364.
        if (!double.IsFinite(minimumRadiusSquared) || minimumRadiusSquared < 0
            || !double.IsFinite(maximumRadiusSquared) || maximumRadiusSquared <= minimumRadiusSquared)
            throw new ArgumentOutOfRangeException(nameof(maximumRadiusSquared));

        _clipRasterAnnulus = true;
        _minimumRadiusSquared = minimumRadiusSquared;
        _maximumRadiusSquared = maximumRadiusSquared;
        _minimumRadius = Math.Sqrt(minimumRadiusSquared);
        _maximumRadius = Math.Sqrt(maximumRadiusSquared);
    }

    /// <summary>
    /// Only the disc parameters this instance was built for, compared with ==, are eligible.
    /// </summary>
    internal bool CanGenerateInParallel(BluRayDiscParameters disc) => _supportsParallelGeneration && _disc == disc;
    bool IBluRayBatchPayloadMapping.CanGenerateInParallel(BluRayDiscParameters disc)
        => CanGenerateInParallel(disc);

    bool IBluRayBatchPayloadMapping.TryFillScrambledCluster(
        BluRayDiscParameters disc,
        uint firstSector,
        Span<byte> destination,
        CancellationToken cancellationToken)
        => TryFillScrambledCluster(disc, firstSector, destination, cancellationToken);

    internal bool TryFillScrambledCluster(
        BluRayDiscParameters disc,
        uint firstSector,
        Span<byte> destination,
        CancellationToken cancellationToken)
    {
        // Returning false declines the cluster rather than failing: this path needs a raster, a
        // run-length mapping, the same disc, pixel-reuse geometry and a safety margin under a
        // sixteenth of a pixel, 1 / (16 × scale) mm.
        if (_raster is null || _mapping is not BluRayRunLengthMapping mapping
            || disc != _disc || !_geometry.SupportsPixelReuse
            || _geometry.PixelReuseSafetyMarginMm >= 1 / (_rasterScale * 16))
            return false;

        // Unlike the declining checks above, a misaligned sector, one past the disc or a
        // wrong-sized buffer throws.
        if (firstSector % BluRayDiscParameters.SectorsPerCluster != 0
            || firstSector >= disc.TotalSectors
            || destination.Length != BluRayDiscParameters.PayloadBytesPerCluster)
            throw new ArgumentException("A complete aligned image cluster is required.");

        // Channel bit where this cluster starts: its cluster index times the channel bits per
        // recording unit.
        double blockChannelBits = (long)(firstSector / BluRayDiscParameters.SectorsPerCluster) * BluRayDiscParameters.ChannelBitsPerRecordingUnit;
        double margin = _geometry.PixelReuseSafetyMarginMm;
        double millimetresPerChannelBit = _geometry.MillimetresPerChannelBit;
        double curvatureBound = _geometry.PixelReuseCurvatureBound;
        // Widened by margin over the inner radius plus a small absolute term; a larger tangent
        // margin only shortens travel bounds.
        double tangentMargin = _geometry.PixelReuseTangentMargin
            + 4 * margin / _disc.InnerRadiusMm
            + 1.4210854715202004e-14;

        // Consecutive bytes in physical order usually fall in the same raster cell, so the sampled
        // value is reused until the spiral may have travelled far enough to leave that cell.
        double boundedSpiralChannelGap = double.NegativeInfinity;
        // Caps the reuse bound so an infinite travel cannot carry it past the cluster.
        const double ChannelBitsPerCluster = BluRayDiscParameters.ChannelBitsPerRecordingUnit;
        // Placeholder only; the first byte always resamples because the bound starts at negative
        // infinity.
        byte luminance = 255;

        // Walking bytes by increasing offset lets each sample's bound cover the bytes that follow
        // along the track.
        int[] byteOrder = PayloadLayout.PhysicalOrder;
        double[] channelOffsets = PayloadLayout.ChannelOffsets;
        for (int orderIndex = 0; orderIndex < byteOrder.Length; orderIndex++)
        {
            // Cancellation is polled every 1024 bytes rather than per byte.
            if ((orderIndex & 1023) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            int payloadByte = byteOrder[orderIndex];
            double indexInCluster = channelOffsets[payloadByte];
            // Offsets below the bound reuse the cached luminance: if a sample at offset 1000
            // yields 0.002 mm of travel at 0.0001 mm per channel bit, bytes below offset 1020
            // reuse it.
            if (indexInCluster >= boundedSpiralChannelGap)
            {
                // Uses the same channel-bit divisor as GetPositionCore and FillScrambledPayload.
                BluRayTrackPoint cachedPoint = _geometry.AtSector((blockChannelBits + indexInCluster) / 30066.75);
                double x = cachedPoint.Xmm;
                double y = cachedPoint.Ymm;
                (double tangentX, double tangentY) = _geometry.UnitTangent(x, y, cachedPoint.RadiusMm);

                double rasterTravel;
                double radiusSquared = x * x + y * y;
                bool clippedToRasterAnnulus = _clipRasterAnnulus
                    && (radiusSquared < _minimumRadiusSquared || radiusSquared > _maximumRadiusSquared);
                // Outside the annulus the byte is white without consulting the raster; the bound
                // then comes only from the distance back into the annulus.
                if (clippedToRasterAnnulus)
                {
                    luminance = 255;
                    rasterTravel = double.PositiveInfinity;
                }
                else
                {
                    luminance = _raster.SampleWithTravelMargin(
                        x,
                        y,
                        _rasterScale,
                        tangentX,
                        tangentY,
                        curvatureBound,
                        margin,
                        tangentMargin,
                        out rasterTravel);
                }

                // Radial distance to the nearest annulus boundary, less the margin, also limits
                // travel, treating the radius as changing at most 1 + tangentMargin mm per mm
                // travelled.
                if (_clipRasterAnnulus)
                {
                    double cachedRadius = Math.Sqrt(radiusSquared);
                    double distanceToOutsideAnnulus = clippedToRasterAnnulus
                        ? Math.Max(_minimumRadius - cachedRadius, cachedRadius - _maximumRadius)
                        : Math.Min(cachedRadius - _minimumRadius, _maximumRadius - cachedRadius);
                    rasterTravel = Math.Min(
                        rasterTravel,
                        Math.Max(0, distanceToOutsideAnnulus - margin) / (1 + tangentMargin));
                }

                // Converted from millimetres to channel bits and capped at the cluster length.
                boundedSpiralChannelGap = Math.Min(ChannelBitsPerCluster, indexInCluster + rasterTravel / millimetresPerChannelBit);
            }

            // Written at the logical index, so the buffer ends in payload order despite the
            // physical walk.
            destination[payloadByte] = luminance;
        }

        // Luminances become payload bytes in one pass after the whole cluster is sampled.
        mapping.MapLuminances(destination);
        return true;
    }

    /// <param name="allowParallelSampling">
    /// Only safe when <paramref name="sampleLuminance"/> is a pure, thread-safe function of coordinates
    /// (raster samplers qualify; host loaders backed by a single image file or other reusable state
    /// generally do not — callers must opt in explicitly).
    /// </param>
    public BluRayImagePayloadMapping(
        BluRayDiscParameters disc,
        Func<double, double, byte> sampleLuminance,
        IBluRayLuminanceMapping mapping,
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
        // Whatever the caller allows, only run-length mappings become eligible for parallel
        // generation.
        _supportsParallelGeneration = allowParallelSampling && mapping is BluRayRunLengthMapping;
    }

    private static Func<double, double, byte> CreateRasterSampler(BluRayDiscParameters disc, BluRayGray8Raster raster)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(raster);
        // Reads disc.OuterRadiusMm on each call, giving the same scale as _rasterScale.
        return (x, y) => raster.SampleDiscPoint(x, y, disc.OuterRadiusMm);
    }

    /// <summary>Returns the physical recording-channel position of a user-payload byte.</summary>
    public BluRayPayloadBytePosition GetPosition(uint sector, int byteOffset)
    {
        if (sector >= _disc.TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(sector));
        if (byteOffset is < 0 or >= BluRayDiscParameters.BytesPerSector)
            throw new ArgumentOutOfRangeException(nameof(byteOffset));

        // The physical number is a parameter of GetPositionCore so FillScrambledPayload can pass
        // the one from its context.
        uint physicalSector = _disc.GetPhysicalSectorNumber(sector);
        return GetPositionCore(sector, byteOffset, physicalSector);
    }

    private BluRayPayloadBytePosition GetPositionCore(uint sector, int byteOffset, uint physicalSector)
    {
        const int DataFrameBytes = BluRayEdc.DataFrameBytes;
        // Same arithmetic as CreateChannelOffsets plus the cluster's starting channel bit; within
        // a cluster only the sector's index matters.
        int sectorInBlock = (int)(sector % BluRayDiscParameters.SectorsPerCluster);
        int indexInSector = sectorInBlock * DataFrameBytes + byteOffset;
        int codeword = indexInSector / 216;
        int indexInCodeWord = indexInSector % 216;

        int pair = codeword / 2;
        int recordingFrame = 2 * indexInCodeWord + (codeword % 2);
        int ldcColumn = (pair + 152 - indexInCodeWord * 3 % 152) % 152;

        int eccColumn = ldcColumn + ldcColumn / 38;
        int rawSymbol = eccColumn * 8 + 4;
        int syncRows = rawSymbol < 25 ? 0 : 1 + (rawSymbol - 25) / 45;

        double channelBit = (long)(sector / BluRayDiscParameters.SectorsPerCluster) * BluRayDiscParameters.ChannelBitsPerRecordingUnit
            + BluRayRecordingUnitEncoder.RunInChannelBits
            + recordingFrame * BluRayRecordingFrameEncoder.ChannelBitsPerFrame
            + 30
            + (rawSymbol + syncRows) * 1.5;
        // Uses the same channel-bit divisor as the cluster and sector fill paths, so all paths
        // agree on positions.
        BluRayTrackPoint point = _geometry.AtSector(channelBit / 30066.75);

        return new BluRayPayloadBytePosition(
            sector,
            byteOffset,
            physicalSector,
            recordingFrame,
            ldcColumn,
            eccColumn,
            channelBit,
            point);
    }

    /// <summary>Fills one 2048-byte scrambled payload without per-byte interface allocations or virtual dispatch.</summary>
    public void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination)
    {
        const int BytesPerPayload = BluRayDiscParameters.BytesPerSector;

        if (destination.Length != BytesPerPayload)
            throw new ArgumentException("A Blu-ray payload contains exactly 2048 bytes.", nameof(destination));
        // The context must match this disc and its own sector's physical number, so derived
        // positions agree with GetPosition.
        if (context.Disc != _disc || context.Sector >= _disc.TotalSectors
            || context.PhysicalSectorNumber != _disc.GetPhysicalSectorNumber(context.Sector))
            throw new ArgumentException("Sector context does not match the image mapping's disc and address.", nameof(context));

        if (_mapping is BluRayRunLengthMapping runLengthMapping)
        {
            // Run-length mapping needs only luminances, so the table offsets replace per-byte
            // position records.
            ReadOnlySpan<double> offsets = PayloadChannelOffsets(context.Sector, destination.Length);
            double blockChannelBits = (long)(context.Sector / BluRayDiscParameters.SectorsPerCluster) * BluRayDiscParameters.ChannelBitsPerRecordingUnit;
            int i = 0;
            // Four channel positions are converted at once; the geometry returns polar radius and
            // angle, turned into x and y per lane.
            if (_geometry.SupportsFourPointSampling)
                for (; i <= destination.Length - 4; i += 4)
                {
                    Vector256<double> channelBits = (Vector256.Create(blockChannelBits) + Vector256.Create(
                        offsets[i], offsets[i + 1], offsets[i + 2], offsets[i + 3])) / Vector256.Create(30066.75);
                    (Vector256<double> radii, Vector256<double> angles) = _geometry.AtSectorsFour(channelBits);
                    for (int lane = 0; lane < 4; lane++)
                    {
                        double radius = radii.GetElement(lane);
                        double angle = angles.GetElement(lane);
                        double x = radius * Math.Cos(angle);
                        double y = radius * Math.Sin(angle);
                        // Raster-backed instances sample directly, applying any annulus clip;
                        // others call the delegate.
                        destination[i + lane] = _raster is null ? _sampleLuminance(x, y) : SampleRaster(x, y);
                    }
                }

            // Finishes whatever the vector loop leaves, which is the whole payload when four-point
            // sampling is unsupported.
            for (; i < destination.Length; i++)
            {
                double channelBit = blockChannelBits + offsets[i];
                BluRayTrackPoint point = _geometry.AtSector(channelBit / 30066.75);
                destination[i] = _raster is null ? _sampleLuminance(point.Xmm, point.Ymm) : SampleRaster(point.Xmm, point.Ymm);
            }
            runLengthMapping.MapLuminances(destination);
            return;
        }

        // Other mappings receive each byte's full position, since Map takes it with the luminance.
        for (int byteOffset = 0; byteOffset < destination.Length; byteOffset++)
        {
            BluRayPayloadBytePosition position = GetPositionCore(
                context.Sector,
                byteOffset,
                context.PhysicalSectorNumber);
            double luminanceX = position.TrackPoint.Xmm;
            double luminanceY = position.TrackPoint.Ymm;
            // Only annulus-clipped instances use SampleRaster here; others use the delegate even
            // when raster-backed.
            byte luminance = _clipRasterAnnulus
                ? SampleRaster(luminanceX, luminanceY)
                : _sampleLuminance(luminanceX, luminanceY);
            destination[byteOffset] = _mapping.Map(luminance, position);
        }
    }

    /// <summary>
    /// _raster is set whenever this runs: the annulus constructor chains to the raster one, and
    /// other callers check _raster first.
    /// </summary>
    private byte SampleRaster(double x, double y)
    {
        if (_clipRasterAnnulus)
        {
            double radiusSquared = x * x + y * y;
            if (radiusSquared < _minimumRadiusSquared || radiusSquared > _maximumRadiusSquared)
                return 255;
        }
        return _raster!.SampleWithScale(x, y, _rasterScale);
    }

    /// <summary>
    /// A sector whose index within its cluster is k starts at k × BytesPerSector in the shared
    /// table.
    /// </summary>
    internal static ReadOnlySpan<double> PayloadChannelOffsets(uint sector, int count)
        => PayloadLayout.ChannelOffsets.AsSpan((int)(sector % BluRayDiscParameters.SectorsPerCluster) * BluRayDiscParameters.BytesPerSector, count);
}
