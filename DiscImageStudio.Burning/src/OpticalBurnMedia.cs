/*
 * Maps each media kind to its sector size and to whether it is one of the CD kinds.
 */
namespace DiscImageStudio.Burning;

internal static class OpticalBurnMedia
{
    /// <summary>
    /// True only for the two CD kinds.
    /// </summary>
    internal static bool UsesCdDao(OpticalBurnMediaKind mediaKind) =>
        mediaKind is OpticalBurnMediaKind.CdAudio or OpticalBurnMediaKind.CdData;

    /// <summary>
    /// CD audio uses 2352-byte sectors and every data kind uses 2048. Any other value throws.
    /// </summary>
    internal static int GetSectorBytes(OpticalBurnMediaKind mediaKind) => mediaKind switch
    {
        OpticalBurnMediaKind.CdAudio => 2352,
        OpticalBurnMediaKind.CdData or OpticalBurnMediaKind.DvdData or OpticalBurnMediaKind.BluRayData => 2048,
        _ => throw new ArgumentOutOfRangeException(nameof(mediaKind), mediaKind, "Unknown optical media kind."),
    };
}
