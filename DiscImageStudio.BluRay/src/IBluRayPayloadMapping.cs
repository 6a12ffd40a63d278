namespace DiscImageStudio.BluRay;

/// <summary>
/// Supplies the scrambled bytes that will be stored inside a sector's main-data frames.
/// </summary>
public interface IBluRayPayloadMapping
{
    /// <summary>
    /// Fill the scrambled payload bytes for one sector.
    /// </summary>
    void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination);
}
