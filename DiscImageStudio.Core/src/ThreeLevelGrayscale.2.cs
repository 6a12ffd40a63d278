namespace DiscImageStudio.Core;

/// <summary>The tri-level greyscale palette.</summary>
public static class ThreeLevelGrayscale
{
    /// <summary>The single intermediate lattice level, 0x55.</summary>
    public const byte MiddleLuminance = 0x55;

    /// <summary>Allowed lattice luminances, ascending.</summary>
    public static ReadOnlySpan<byte> Levels => [0x00, MiddleLuminance, 0xFF];

    /// <summary>0-based index in <see cref="Levels"/> of the level nearest to <paramref name="luminance"/>.</summary>
    public static int GetLevelIndex(byte luminance) =>
        luminance * 2 < MiddleLuminance ? 0 : luminance * 2 < MiddleLuminance + 0xFF ? 1 : 2;

    /// <summary>The lattice luminance at <paramref name="levelIndex"/>. Throws for indexes other than 0/1/2.</summary>
    public static byte GetLuminance(int levelIndex) => levelIndex switch
    {
        0 => 0x00,
        1 => MiddleLuminance,
        2 => 0xFF,
        _ => throw new ArgumentOutOfRangeException(nameof(levelIndex), "Grayscale level must be 0..2."),
    };

    /// <summary>Snaps <paramref name="luminance"/> to the nearest lattice level.</summary>
    public static byte Quantize(byte luminance) => GetLuminance(GetLevelIndex(luminance));
}
