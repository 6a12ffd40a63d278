/*
 * Produces scrambled cluster payloads for a calibration drawing confined to a cluster-aligned
 * sector range. Sectors outside that range are zero-filled. Inside it, the bytes come either from
 * an image mapping built from a luminance sampler or a gray raster, or from a list of sector bands
 * that paints dark bytes inside each band and light bytes elsewhere. Band mode can add angle
 * switches that recolor the payload from given fractions of the disc's channel-bit length onward.
 * Both the batch cluster path and the per-sector path try this address pattern first and fall back
 * to the image mapping only when no bands were given.
 */
namespace DiscImageStudio.BluRay;

public sealed class BluRayPatternRangeMapping : IBluRayBatchPayloadMapping
{
    private const long ClusterChannelBits = BluRayDiscParameters.ChannelBitsPerRecordingUnit;

    private readonly BluRayDiscParameters _disc;
    private readonly BluRayImagePayloadMapping _image;
    // Position-sweep patterns paint each address band directly. Optional
    // angle switches additionally recolor positions above them.
    private readonly (long Start, long End)[]? _bands;
    /// <summary>
    /// These are the payload bytes for luminance 0 and 255 after the run-length mapping, so
    /// inversion applies to the bands as well.
    /// </summary>
    private readonly byte _dark, _light;
    /// <summary>
    /// Strictly increasing channel-bit positions and the tone each one sets, where null means a
    /// return to the band color; both arrays stay empty when there are no switches.
    /// </summary>
    private readonly double[] _switchChannels = [];
    private readonly byte?[] _switchTones = [];
    private readonly uint _startSector, _endSectorExclusive;

    public BluRayPatternRangeMapping(
        BluRayDiscParameters disc, Func<double, double, byte> sampleLuminance, uint startSector,
        uint endSectorExclusive, bool invertMapping, bool allowParallelSampling = false)
        : this(disc, startSector, endSectorExclusive)
    {
        ArgumentNullException.ThrowIfNull(sampleLuminance);
        _image = new BluRayImagePayloadMapping(
            disc, sampleLuminance, new BluRayRunLengthMapping(invertMapping), allowParallelSampling);
    }

    public BluRayPatternRangeMapping(
        BluRayDiscParameters disc, BluRayGray8Raster raster, uint startSector,
        uint endSectorExclusive, bool invertMapping, double minimumRadiusSquared, double maximumRadiusSquared)
        : this(disc, startSector, endSectorExclusive)
    {
        _image = new BluRayImagePayloadMapping(
            disc, raster, new BluRayRunLengthMapping(invertMapping),
            minimumRadiusSquared, maximumRadiusSquared);
    }

    public BluRayPatternRangeMapping(
        BluRayDiscParameters disc, uint startSector, uint endSectorExclusive,
        IReadOnlyList<(long Start, long End)> bands, bool invertMapping,
        IReadOnlyList<(double Position, byte? Tone)>? angleSwitches = null)
        : this(disc, startSector, endSectorExclusive)
    {
        ArgumentNullException.ThrowIfNull(bands);
        _bands = bands.ToArray();
        // Each band must start at or after the end of the previous one, and the first at or after
        // startSector. With startSector 0, (0, 32) then (64, 96) passes, but (64, 96) then (32,
        // 64) throws.
        var previous = (long)startSector;
        foreach (var (start, end) in _bands)
        {
            if (start < previous || start >= end || end > endSectorExclusive ||
                start % BluRayDiscParameters.SectorsPerCluster != 0 || end % BluRayDiscParameters.SectorsPerCluster != 0)
                throw new ArgumentException(
                    "Calibration bands must be ordered, cluster-aligned ranges within the drawing area.",
                    nameof(bands));
            previous = end;
        }
        var run = new BluRayRunLengthMapping(invertMapping);
        _dark = run.Map(0, default);
        _light = run.Map(255, default);
        if (angleSwitches is null)
            return;
        _switchChannels = new double[angleSwitches.Count];
        _switchTones = new byte?[angleSwitches.Count];
        // Switch positions convert to channel-bit positions over all
        // clusters of the disc.
        var trackChannels = (double)(disc.TotalSectors / BluRayDiscParameters.SectorsPerCluster * ClusterChannelBits);
        var previousSwitch = -1.0;
        for (var i = 0; i < angleSwitches.Count; i++)
        {
            var (position, tone) = angleSwitches[i];
            // Positions must be finite, within [0, 1] and strictly increasing, which keeps the
            // array sorted for the binary search in FillSweep.
            if (!double.IsFinite(position) || position <= previousSwitch || position < 0 || position > 1)
                throw new ArgumentException(
                    "Sweep transitions must be ordered positions on the track.", nameof(angleSwitches));
            _switchChannels[i] = position * trackChannels;
            _switchTones[i] = tone is null ? null : run.Map(tone.Value, default);
            previousSwitch = position;
        }
    }

    private BluRayPatternRangeMapping(
        BluRayDiscParameters disc, uint startSector, uint endSectorExclusive)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        // Both bounds are cluster multiples, so a whole cluster always lies either entirely inside
        // or entirely outside the range.
        if (startSector >= endSectorExclusive || endSectorExclusive > disc.TotalSectors ||
            startSector % BluRayDiscParameters.SectorsPerCluster != 0 || endSectorExclusive % BluRayDiscParameters.SectorsPerCluster != 0)
            throw new ArgumentOutOfRangeException(nameof(endSectorExclusive),
                "The calibration drawing range must be 32-sector aligned and lie inside the disc.");
        _disc = disc;
        _startSector = startSector;
        _endSectorExclusive = endSectorExclusive;
    }

    /// <summary>
    /// Band mode reads only arrays set at construction, so clusters can be generated in parallel
    /// whenever the disc matches.
    /// </summary>
    bool IBluRayBatchPayloadMapping.CanGenerateInParallel(BluRayDiscParameters disc) =>
        _bands is null ? _image.CanGenerateInParallel(disc) : disc == _disc;

    private bool TryFillAddressPattern(uint sector, Span<byte> destination)
    {
        // Checking one sector covers the whole cluster, because the range bounds and band bounds
        // are all cluster-aligned.
        if (sector < _startSector || sector >= _endSectorExclusive)
        {
            destination.Clear();
            return true;
        }
        if (_bands is null)
            return false;
        var value = _light;
        foreach (var (start, end) in _bands)
        {
            if (sector >= start && sector < end)
            {
                value = _dark;
                break;
            }
        }
        if (_switchChannels.Length == 0)
        {
            destination.Fill(value);
            return true;
        }
        FillSweep(sector, destination, value);
        return true;
    }

    // A switched sweep cluster colors each payload byte by the switch in
    // effect at its channel-bit position.
    private void FillSweep(uint sector, Span<byte> destination, byte background)
    {
        // This is the channel-bit span [start, end) of the sector's cluster, on the same scale as
        // the switch positions.
        var start = (double)((long)(sector / BluRayDiscParameters.SectorsPerCluster) * ClusterChannelBits);
        var end = start + ClusterChannelBits;
        // Background tone in effect at cluster start: the last switch at
        // or before it (or the background before the first switch).
        var index = Array.BinarySearch(_switchChannels, start);
        // An exact match means that switch begins right at the cluster start, so it counts as
        // already in effect. For example, switches at 100 and 300 with start 200 give ~1, so
        // firstAfter is 1 and switch 0's tone applies.
        var firstAfter = index < 0 ? ~index : index + 1;
        var current = firstAfter == 0 ? background : _switchTones[firstAfter - 1] ?? background;
        // No switch falls inside the cluster, so a single tone fills it.
        if (firstAfter == _switchChannels.Length || _switchChannels[firstAfter] >= end)
        {
            destination.Fill(current);
            return;
        }
        var offsets = BluRayImagePayloadMapping.PayloadChannelOffsets(sector, destination.Length);
        for (var i = 0; i < destination.Length; i++)
        {
            var position = start + offsets[i];
            var tone = current;
            // Later switches at or before this byte's position override earlier ones, and a null
            // tone reverts to the band color.
            for (var j = firstAfter;
                 j < _switchChannels.Length && _switchChannels[j] <= position;
                 j++)
                tone = _switchTones[j] ?? background;
            destination[i] = tone;
        }
    }

    bool IBluRayBatchPayloadMapping.TryFillScrambledCluster(
        BluRayDiscParameters disc, uint firstSector, Span<byte> destination,
        CancellationToken cancellationToken)
    {
        // Only whole, aligned clusters of the disc given at construction are accepted.
        if (disc != _disc || firstSector % BluRayDiscParameters.SectorsPerCluster != 0 || firstSector >= disc.TotalSectors || destination.Length != BluRayDiscParameters.PayloadBytesPerCluster)
            throw new ArgumentException("A complete aligned pattern cluster must match the source disc.");
        cancellationToken.ThrowIfCancellationRequested();
        // In band mode TryFillAddressPattern always reports the cluster as handled, so _image,
        // which that constructor leaves unset, is never reached.
        return TryFillAddressPattern(firstSector, destination) ||
               _image.TryFillScrambledCluster(disc, firstSector, destination, cancellationToken);
    }

    public void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination)
    {
        if (!TryFillAddressPattern(context.Sector, destination))
            _image.FillScrambledPayload(context, destination);
    }
}
