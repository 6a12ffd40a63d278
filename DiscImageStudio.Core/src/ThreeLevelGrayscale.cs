namespace DiscImageStudio.Core;

/// <summary>
/// Shared discrete optical-ink level mapping for grayscale images.
/// </summary>
/// <remarks>
/// The sequence is 0/85/255 and deliberately different from a linear four-way ramp.
/// Public so library callers building projects outside the GUI (CLI batch,
/// automation pipelines) can map their source luminance onto the same discrete
/// set the GUI uses, keeping archived disc bytes identical across surfaces.
/// </remarks>
public static class ThreeLevelGrayscale
{
    public const byte MiddleLuminance = 85;

    /// <summary>
    /// The index order matches GetLevelIndex and GetLuminance.
    /// </summary>
    public static ReadOnlySpan<byte> Levels => [0, MiddleLuminance, 255];

    /// <summary>
    /// Returns the discrete level index (0/1/2) nearest a 0..255 luminance.
    /// The thresholds (mathematically <c>intensity * 2 &gt;= 85</c> /
    /// <c>intensity * 2 &gt;= 340</c>, i.e. 42.5 and 170) are a real midpoint
    /// rule, not tonal correction: 42 and 43 straddle 42.5 and quantize to
    /// different 0/85 codes. They stay half-open at the upper level, so exact
    /// 170 maps to level 255, and stay unclamped — callers guarantee the input
    /// range.
    /// </summary>
    public static int GetLevelIndex(byte luminance)
    {
        // Doubling keeps the 42.5 threshold in integer arithmetic: 42 × 2 = 84 < 85 gives level 0,
        // and 43 × 2 = 86 gives level 1.
        if (luminance * 2 < MiddleLuminance)
        {
            return 0;
        }

        // 85 × 4 = 340, so 169 (338) stays at level 1 and 170 (340) becomes level 2. Byte input
        // never exceeds 255, so no clamp is needed.
        return luminance * 2 >= MiddleLuminance * 4 ? 2 : 1;
    }

    public static byte GetLuminance(int levelIndex) => levelIndex switch
    {
        0 => 0,
        1 => MiddleLuminance,
        2 => 255,
        _ => throw new ArgumentOutOfRangeException(nameof(levelIndex), "Grayscale level must be 0..2."),
    };

    /// <summary>
    /// For example, 100 quantizes to 85 and 200 to 255.
    /// </summary>
    public static byte Quantize(byte luminance) => GetLuminance(GetLevelIndex(luminance));
}
