/*
 * Draws the image pattern only inside the half-open sector range [start, end) and fills every
 * other sector with zeroes. In-range work goes to an inner BluRayImagePayloadMapping that uses a
 * run-length luminance mapping. The per-sector path and the 32-sector cluster path apply the same
 * range test.
 */
namespace DiscImageStudio.BluRay;

/// <summary>
/// Places the image-conversion pattern inside an isolated sector range while
/// filling the disc's surrounding native user data with zeroes.
/// </summary>
public sealed class BluRayPatternRangeMapping : IBluRayBatchPayloadMapping, IBluRayPayloadMapping
{
    private readonly BluRayDiscParameters _disc;
    private readonly BluRayImagePayloadMapping _image;
    private readonly uint _startSector;
    private readonly uint _endSectorExclusive;

    public BluRayPatternRangeMapping(
        BluRayDiscParameters disc,
        Func<double, double, byte> sampleLuminance,
        uint startSector,
        uint endSectorExclusive,
        bool invertMapping,
        bool allowParallelSampling = false)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(sampleLuminance);
        disc.Validate();
        // Both bounds must be multiples of 32, so every 32-sector cluster lies wholly inside or
        // wholly outside the range. For example, 0..64 is accepted, while 16..64 throws.
        if (startSector >= endSectorExclusive || endSectorExclusive > disc.TotalSectors ||
            startSector % 32u != 0 ||
            endSectorExclusive % 32u != 0)
            throw new ArgumentOutOfRangeException(
                nameof(endSectorExclusive),
                "The calibration drawing range must be 32-sector aligned and lie inside the disc.");
        _disc = disc;
        _image = new BluRayImagePayloadMapping(
            disc,
            sampleLuminance,
            new BluRayRunLengthMapping(invertMapping),
            allowParallelSampling);
        _startSector = startSector;
        _endSectorExclusive = endSectorExclusive;
    }

    /// <summary>
    /// Whether clusters can be generated in parallel is decided entirely by the inner image
    /// mapping.
    /// </summary>
    bool IBluRayBatchPayloadMapping.CanGenerateInParallel(BluRayDiscParameters disc)
        => _image.CanGenerateInParallel(disc);

    bool IBluRayBatchPayloadMapping.TryFillScrambledCluster(
        BluRayDiscParameters disc, uint firstSector, Span<byte> destination, CancellationToken cancellationToken)
    {
        // The cluster must belong to the constructor's disc (by equality), start on a 32-sector
        // boundary inside the disc and be exactly 65536 bytes, which is 32 sectors of 2048 bytes.
        if (disc != _disc ||
            firstSector % 32u != 0 ||
            firstSector >= disc.TotalSectors || destination.Length != 65536)
            throw new ArgumentException("A complete aligned pattern cluster must match the source disc.");
        cancellationToken.ThrowIfCancellationRequested();
        // Because the bounds are aligned, checking only firstSector decides the whole cluster. A
        // cluster outside the range is zeroed and reported as filled.
        if (firstSector < _startSector || firstSector >= _endSectorExclusive)
        {
            destination.Clear();
            return true;
        }
        return _image.TryFillScrambledCluster(disc, firstSector, destination, cancellationToken);
    }

    public void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination)
    {
        // A single sector gets the same test, so both paths produce identical bytes for any
        // sector.
        if (context.Sector < _startSector || context.Sector >= _endSectorExclusive)
        {
            destination.Clear();
            return;
        }
        _image.FillScrambledPayload(context, destination);
    }
}
