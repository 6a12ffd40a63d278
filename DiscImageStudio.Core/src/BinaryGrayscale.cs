/*
 * Maps 8-bit luminance to two levels, black or white; Quantize thresholds, then maps back.
 */
namespace DiscImageStudio.Core;

public static class BinaryGrayscale
{
    public static ReadOnlySpan<byte> Levels => [0, 255];

    /// <summary>
    /// Threshold at 128: 127 gives level 0, 128 gives level 1.
    /// </summary>
    public static int GetLevelIndex(byte luminance) =>
        luminance >= 128 ? 1 : 0;

    public static byte GetLuminance(int levelIndex) => levelIndex switch
    {
        0 => 0,
        1 => 255,
        _ => throw new ArgumentOutOfRangeException(nameof(levelIndex), "Grayscale level must be 0..1."),
    };

    public static byte Quantize(byte luminance) =>
        GetLuminance(GetLevelIndex(luminance));
}
