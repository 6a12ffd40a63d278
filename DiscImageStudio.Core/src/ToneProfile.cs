/*
 * Decides whether each 8-bit gray sample encodes as white. It optionally linearizes sRGB, adds a
 * brightness offset, and compares the result with a threshold that ToneDither shifts per sample
 * index. Validate rejects out-of-range settings, while Normalized clamps them.
 */
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace DiscImageStudio.Core;

/// <summary>Encode-only tonal operating parameters; source pixels remain unmodified.</summary>
public readonly record struct ToneProfile(
    double DitherStrength,
    int Levels,
    double Brightness,
    bool SrgbLinearization = false)
{
    public const int TwoLevels = 2;
    public const int FourLevels = 4;
    public const double MinimumBrightness = -64.0;
    public const double MaximumBrightness = 64.0;

    /// <summary>
    /// Entry i holds the linear-light value of sRGB level i, in the range 0 to 1, so AdjustedGray
    /// needs only a table lookup.
    /// </summary>
    private static readonly double[] SrgbLinearValues = CreateSrgbLinearValues();

    public static ToneProfile LegacyBinary { get; } = new(0.0, TwoLevels, 0.0);
    public static ToneProfile Photo { get; } = new(0.75, TwoLevels, 0.0);

    [JsonIgnore]
    public bool IsLegacyBinary => DitherStrength <= 0.0 && Levels == TwoLevels && Brightness == 0.0 && !SrgbLinearization;
    [JsonIgnore]
    public bool IsDvdCompatible => Levels == TwoLevels;

    private static double[] CreateSrgbLinearValues()
    {
        double[] values = new double[256];
        for (int index = 0; index < values.Length; index++)
        {
            double srgb = index / 255.0;
            values[index] = srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
        }
        return values;
    }

    public byte AdjustedGray(byte gray)
    {
        double linear = SrgbLinearization ? SrgbLinearValues[gray] : gray / 255.0;
        // Brightness is given in 8-bit steps, so it is divided by 255. With linearization off,
        // gray 100 and brightness 32 give 132/255, which rounds back to 132.
        double shifted = Math.Clamp(linear + Brightness / 255.0, 0.0, 1.0);
        return (byte)Math.Round(shifted * 255.0, MidpointRounding.AwayFromZero);
    }

    public bool UseWhite(byte gray, long sampleIndex, double threshold = 128.0)
    {
        if (IsLegacyBinary)
            return gray >= threshold;
        double amount = DitherStrength > 1.0 ? 1.0 : DitherStrength;
        // This moves the threshold by up to amount × 127.5 either way. At strength 0.75 the range
        // is -95.625 up to just under +95.625, so one gray value can fall on either side depending
        // on the sample index.
        double dither = amount * 255.0 * (ToneDither.Phase(sampleIndex) - 0.5);
        return AdjustedGray(gray) >= threshold + dither;
    }

    public void Validate(string fieldName = "tone")
    {
        if (!double.IsFinite(DitherStrength) || DitherStrength < 0.0 || DitherStrength > 1.0)
            throw new ArgumentOutOfRangeException(fieldName, fieldName + ".ditherStrength must be a finite number between 0 and 1.");
        if (Levels is not TwoLevels and not FourLevels)
            throw new ArgumentOutOfRangeException(fieldName, fieldName + ".levels must be " + TwoLevels + " or " + FourLevels + ".");
        if (!double.IsFinite(Brightness) || Brightness is < MinimumBrightness or > MaximumBrightness)
            throw new ArgumentOutOfRangeException(fieldName, fieldName + ".brightness must be between " + MinimumBrightness + " and " + MaximumBrightness + ".");
    }

    /// <summary>
    /// Unlike Validate, this never throws. Non-finite numbers become 0, the other values are
    /// clamped, and any level count other than four becomes two.
    /// </summary>
    public ToneProfile Normalized() => new(
        Math.Clamp(double.IsFinite(DitherStrength) ? DitherStrength : 0.0, 0.0, 1.0),
        Levels == FourLevels ? FourLevels : TwoLevels,
        Math.Clamp(double.IsFinite(Brightness) ? Brightness : 0.0, MinimumBrightness, MaximumBrightness),
        SrgbLinearization);
}

public static class ToneDither
{
    public static double Phase(long sampleIndex)
    {
        // Multiply and xorshift steps scatter neighbouring indices into unrelated 32-bit values,
        // and dividing by 2^32 maps the result into [0, 1). Only the low 32 bits of the index take
        // part.
        uint value = unchecked((uint)sampleIndex * 2654435761u);
        value = unchecked((value ^ (value >> 16)) * 0x7feb352du);
        value = unchecked((value ^ (value >> 15)) * 0x846ca68bu);
        value = unchecked(value ^ (value >> 16));
        return value / 4294967296.0;
    }
}
