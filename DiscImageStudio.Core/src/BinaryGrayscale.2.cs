namespace DiscImageStudio.Core;

/// <summary>
/// 1-bit grayscale quantization helper.
/// Output keeps two grayscale levels: 0 (black) and 255 (white).
/// </summary>
public static class BinaryGrayscale
{
    /// <summary>
    /// Two output grayscale levels stored in an ascending array.
    /// </summary>
    public static ReadOnlySpan<byte> Levels => new byte[] { 0, 255 };

    /// <summary>
    /// Returns the nearest level index for a luminance value.
    /// </summary>
    public static int GetLevelIndex(byte luminance) => luminance >= 128 ? 1 : 0;

    /// <summary>
    /// Returns the grayscale intensity for a level index.
    /// </summary>
    public static byte GetLuminance(int levelIndex) => levelIndex switch
    {
        0 => 0,
        1 => 255,
        _ => throw new ArgumentOutOfRangeException(nameof(levelIndex), "Grayscale level must be 0..1."),
    };

    /// <summary>
    /// Quantize a luminance to the nearest grayscale level.
    /// </summary>
    public static byte Quantize(byte luminance) => GetLuminance(GetLevelIndex(luminance));
}
