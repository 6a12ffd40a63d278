/*
 * Holds one frame's channel bits and levels, deriving the final level and a ±1-per-bit digital
 * sum.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>One modulated 1,932-channel-bit recording frame.</summary>
public sealed record BluRayRecordingFrameResult(
    byte[] ModulationBits,
    byte[] ChannelLevels,
    bool UsedTermination)
{
    public byte FinalChannelLevel => ChannelLevels[^1];

    /// <summary>
    /// Each level 1 adds 1 and each level 0 subtracts 1: levels 0, 1, 1 give 1.
    /// </summary>
    public int DigitalSum => ChannelLevels.Sum(level => level == 0 ? -1 : 1);
}
