using DiscImageStudio.Core;

namespace DiscImageStudio.Dvd;

/// <summary>
/// DVD disc geometry for one image: the spiral runs from the inner to the outer radius over
/// TotalSectors, each sector 38,688 channel bits of ChannelBitLengthNm.
/// </summary>
public sealed record DvdStreamingOptions(
    uint TotalSectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double ChannelBitLengthNm = 133.3,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0)
{
    public void Validate()
    {
        // A DVD volume ends on an ECC-block (16-sector) boundary.
        if (TotalSectors == 0 || TotalSectors % 16 != 0)
            throw new ArgumentOutOfRangeException(nameof(TotalSectors), "DVD total sectors must be a positive multiple of 16.");
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) || InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm)
            throw new ArgumentOutOfRangeException(nameof(OuterRadiusMm), "DVD radii must satisfy 0 < inner < outer.");
        if (!double.IsFinite(ChannelBitLengthNm) || ChannelBitLengthNm <= 0)
            throw new ArgumentOutOfRangeException(nameof(ChannelBitLengthNm));
        DvdTrackGeometry.ValidatePitchCoefficients(PitchLinear, PitchQuadratic, PitchCubic);
    }
}
