/*
 * Public contract for listing burn devices, querying write speeds per device and media kind, and
 * running a burn with optional progress and cancellation.
 */
namespace DiscImageStudio.Burning;

public interface IOpticalDiscBurner
{
    Task<IReadOnlyList<OpticalBurnDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OpticalWriteSpeed>> GetSupportedWriteSpeedsAsync(
        string deviceId, OpticalBurnMediaKind mediaKind, CancellationToken cancellationToken = default);

    Task<OpticalBurnResult> BurnAsync(
        OpticalBurnRequest request,
        IProgress<OpticalBurnProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values are implicit, CdAudio 0 through CdData 3, so inserting a member renumbers every member
/// after it.
/// </summary>
public enum OpticalBurnMediaKind
{
    CdAudio,
    DvdData,
    BluRayData,
    CdData,
}
