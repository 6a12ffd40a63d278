/*
 * Checks a caller's starting digital sum before encoding adds one +1 or -1 per channel bit to it.
 */
namespace DiscImageStudio.BluRay.Encoding;

/// <summary>Digital-sum accumulation for the confirmed BD channel polarity.</summary>
internal static class BluRayDigitalSum
{
    /// <summary>
    /// Leaves 2,000,000 of headroom on each side, more than the at most 962,676 channel bits of one
    /// recording unit with guard 3, so the running sum cannot overflow.
    /// </summary>
    private const long MaximumInitialMagnitude = long.MaxValue - 2_000_000;

    internal static void ValidateInitial(long initialDigitalSum)
    {
        if (initialDigitalSum < -MaximumInitialMagnitude || initialDigitalSum > MaximumInitialMagnitude)
        {
            throw new ArgumentOutOfRangeException(nameof(initialDigitalSum),
                "Initial digital sum is too close to Int64 limits.");
        }
    }
}
