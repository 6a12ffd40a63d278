using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// Defines how a grayscale source is represented in a one-bit engraving stream.
/// Brightness is a signed shift in grayscale digital numbers from -64 through 64.
/// The legacy path is the default and remains byte-for-byte threshold based.
/// </summary>
public readonly record struct ToneProfile
{
    public const int TwoLevels = 2;
    public const int FourLevels = 4;
    public const double MinimumBrightness = -64d;
    public const double MaximumBrightness = 64d;

    public ToneProfile(
        double DitherStrength,
        int Levels,
        double Brightness,
        bool SrgbLinearization = false)
    {
        this.DitherStrength = DitherStrength;
        this.Levels = Levels;
        this.Brightness = Brightness;
        this.SrgbLinearization = SrgbLinearization;
    }

    /// <summary>Zero preserves the legacy SD path exactly.</summary>
    public double DitherStrength { get; init; }

    /// <summary>Output tone count: two for 1-bit DVD-compatible streams and four for 4-level SD examples.</summary>
    public int Levels { get; init; }

    /// <summary>Signed brightness shift, in grayscale digital numbers.</summary>
    public double Brightness { get; init; }

    /// <summary>Interpret grayscale values as sRGB-encoded intensities before modulation.</summary>
    public bool SrgbLinearization { get; init; }

    /// <summary>Compatibility predicate for fixed-threshold SD output.</summary>
    [JsonIgnore]
    public bool IsLegacyBinary =>
        DitherStrength <= 0d && Levels == TwoLevels && Brightness == 0d && !SrgbLinearization;

    /// <summary>DVD-ROM uses one-bit pit/land modulation only.</summary>
    [JsonIgnore]
    public bool IsDvdCompatible => Levels == TwoLevels;

    public static ToneProfile LegacyBinary { get; } = new(0d, TwoLevels, 0d, false);
    /// <summary>
    /// This is one-bit output with dither at 0.75, so it is not legacy but still DVD compatible.
    /// </summary>
    public static ToneProfile Photo { get; } = new(0.75d, TwoLevels, 0d, false);

    public void Deconstruct(
        out double DitherStrength,
        out int Levels,
        out double Brightness,
        out bool SrgbLinearization)
    {
        DitherStrength = this.DitherStrength;
        Levels = this.Levels;
        Brightness = this.Brightness;
        SrgbLinearization = this.SrgbLinearization;
    }

    public byte AdjustedGray(byte gray)
    {
        var intensity = gray / 255d;
        if (SrgbLinearization)
        {
            // This is the standard sRGB decode; for example, gray 128 gives 0.502, which decodes
            // to about 0.216 and rounds to 55.
            intensity = intensity <= 0.04045d
                ? intensity / 12.92d
                : Math.Pow((intensity + 0.055d) / 1.055d, 2.4d);
        }

        // Brightness is applied after linearization, so it shifts the linear value, and the result
        // is clamped to the byte range.
        intensity = Math.Clamp(intensity + Brightness / 255d, 0d, 1d);
        // Away-from-zero rounding sends exact halves upward, e.g. 0.5 / 255 becomes 1.
        return (byte)Math.Round(intensity * 255d, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Determine whether a sample is written white. The dither offset is centred
    /// on the threshold and scaled by the dither strength.
    /// </summary>
    /// <param name="threshold">
    /// Threshold in the byte domain, defaulting to the legacy "gray &gt;= 128" rule.
    /// </param>
    public bool UseWhite(byte gray, long sampleIndex, double threshold = 128d)
    {
        // The legacy path compares the raw byte and skips AdjustedGray, so output stays identical
        // to the fixed threshold rule.
        if (IsLegacyBinary)
        {
            return gray >= threshold;
        }

        var amount = DitherStrength > 1d ? 1d : DitherStrength;
        // With full strength the offset spans -127.5 to +127.5 around the threshold; for example,
        // threshold 128 and phase 0.25 give 128 - 63.75 = 64.25.
        var effectiveThreshold =
            threshold + amount * 255d * (ToneDither.Phase(sampleIndex) - 0.5d);
        return AdjustedGray(gray) >= effectiveThreshold;
    }

    public void Validate(string fieldName = "tone")
    {
        // NaN fails every range comparison, so it must be rejected by the IsFinite check first.
        if (!double.IsFinite(DitherStrength) || DitherStrength is < 0d or > 1d)
            throw new ArgumentOutOfRangeException(
                fieldName,
                $"{fieldName}.ditherStrength must be a finite number between 0 and 1.");
        if (Levels is not (TwoLevels or FourLevels))
            throw new ArgumentOutOfRangeException(
                fieldName,
                $"{fieldName}.levels must be {TwoLevels} or {FourLevels}.");
        if (!double.IsFinite(Brightness) ||
            Brightness is < MinimumBrightness or > MaximumBrightness)
            throw new ArgumentOutOfRangeException(
                fieldName,
                $"{fieldName}.brightness must be between {MinimumBrightness} and {MaximumBrightness}.");
    }

    /// <summary>
    /// Unlike Validate, this never throws: non-finite values become 0, and any level count other
    /// than four becomes two.
    /// </summary>
    public ToneProfile Normalized() =>
        new(
            Math.Clamp(
                double.IsFinite(DitherStrength) ? DitherStrength : 0d,
                0d,
                1d),
            Levels == FourLevels ? FourLevels : TwoLevels,
            Math.Clamp(
                double.IsFinite(Brightness) ? Brightness : 0d,
                MinimumBrightness,
                MaximumBrightness),
            SrgbLinearization);
}

/// <summary>
/// Deterministic, order-independent per-sample dither.
/// </summary>
public static class ToneDither
{
    /// <summary>Hashes a sample index to a deterministic value in [0, 1).</summary>
    public static double Phase(long sampleIndex)
    {
        var input = unchecked((uint)sampleIndex);
        // Shift binds tighter than xor, so this is (input * K) ^ ((input * K) >> 16); uint
        // arithmetic wraps, and indices that differ by 2^32 share a phase.
        var value = unchecked(input * 0x9e3779b1u ^ input * 0x9e3779b1u >> 16);
        value *= 0x7feb352dU;
        value = unchecked((value ^ (value >> 15)) * 0x846ca68bU);
        // Dividing by 2^32 maps the full uint range into [0, 1), so 1.0 is never returned.
        return (value ^ (value >> 16)) / 4_294_967_296d;
    }
}
