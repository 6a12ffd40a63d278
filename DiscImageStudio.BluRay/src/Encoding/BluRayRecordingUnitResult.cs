/*
 * Carries a full recording unit's channel bits, levels and dc-control bits, plus the final level
 * and sum, taken after guard 3 when it is present, so encoding can continue.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>Complete modulation, guard, handoff, and direct-channel state.</summary>
public sealed record BluRayRecordingUnitResult(
    uint FirstPhysicalSectorNumber,
    byte[] ModulationBits,
    byte[] ChannelLevels,
    byte[] DcControlBits,
    bool IncludesGuard3,
    long FinalDigitalSum,
    int SuboptimalDcControlDecisions)
{
    public byte FinalChannelLevel => ChannelLevels[^1];
}
