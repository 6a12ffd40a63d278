using System.Runtime.Intrinsics;
using DiscImageStudio.BluRay;
using DiscImageStudio.Core;

namespace DiscImageStudio.Tests.Core;

public class DvdTrackGeometryTests
{
    // 1000 clusters between 24 and 25 mm: a short track with a pitch of about 2 µm.
    private static readonly BluRayDiscParameters SmallDisc = new(TotalSectors: 32_000, InnerRadiusMm: 24.0, OuterRadiusMm: 25.0);
    private static readonly double Length = new BluRayTrackGeometry(SmallDisc).TrackLengthPerLayerMm;

    [Fact]
    public void ZeroPitchTermsGiveTheConstantPitchSpiral()
    {
        var constant = new BluRayTrackGeometry(SmallDisc);
        var geometry = DvdTrackGeometry.Create(24.0, 25.0, Length, 0.0, 0.0, 0.0);

        Assert.Equal(25.0, geometry.AtArcLengthFast(Length).Radius, 1e-12);
        Assert.Equal(constant.EffectiveTrackPitchMicrometers, geometry.RadialGrowthPerRadianMm * Math.Tau * 1000.0, 1e-9);
        foreach (double fraction in new[] { 0.1, 0.5, 0.9 })
        {
            var expected = constant.AtSector(fraction * SmallDisc.TotalSectors);
            var (radius, angle) = geometry.AtArcLengthFast(fraction * Length);
            Assert.Equal(expected.RadiusMm, radius, 1e-9);
            Assert.Equal(expected.AngleRadians, -angle, 1e-9);
            // The inverse lookups that map a point back to its sector.
            Assert.Equal(fraction * Length, geometry.ArcLengthAtAngle(geometry.AngleAtRadius(radius)), 1e-6);
        }
    }

    [Fact]
    public void PitchTermsMoveTheMidLengthRadiusByTheirSign()
    {
        double MidRadius(double linear) => DvdTrackGeometry.Create(24.0, 25.0, Length, linear, 0.0, 0.0).RadiusAtArcLength(Length / 2);

        // A pitch that widens outwards puts more of the track on the inner turns.
        Assert.True(MidRadius(0.5) < MidRadius(0.0));
        Assert.True(MidRadius(-0.5) > MidRadius(0.0));

        var geometry = DvdTrackGeometry.Create(24.0, 25.0, Length, 0.5, -0.2, 0.1);
        Assert.Equal(25.0, geometry.RadiusAtArcLength(Length), 1e-12);
        var lanes = geometry.AtArcLengthFast(Vector256.Create(0.0, Length / 3, Length / 2, Length));
        Assert.Equal(geometry.AtArcLengthFast(Length / 2), (lanes.Radius.GetElement(2), lanes.Angle.GetElement(2)));
        double margin = 0, tangentMargin = 0, curvatureBound = 0;
        Assert.True(geometry.TryGetFastSamplingBounds(ref margin, ref tangentMargin, ref curvatureBound));
        Assert.InRange(margin, 0.0, 1e-6);
        // A pitch that almost vanishes at the outer edge is not resolved by the tables.
        Assert.False(DvdTrackGeometry.Create(24.0, 25.0, Length, -0.999, 0.0, 0.0).TryGetFastSamplingBounds(ref margin, ref tangentMargin, ref curvatureBound));
    }

    [Theory]
    [InlineData(0.0, 0.0, 0.0, true)]
    [InlineData(-1.0, 0.0, 0.0, false)]        // zero at the outer edge
    [InlineData(-4.5, 4.0, 0.0, false)]        // negative inside the band only
    [InlineData(-4.5, 4.0, 0.5, false)]        // the same with a cubic term
    [InlineData(double.NaN, 0.0, 0.0, false)]
    public void ValidatePitchCoefficientsRefusesNonPositivePitch(double linear, double quadratic, double cubic, bool valid)
    {
        var error = Record.Exception(() => DvdTrackGeometry.ValidatePitchCoefficients(linear, quadratic, cubic));
        if (valid)
            Assert.Null(error);
        else
            Assert.IsAssignableFrom<ArgumentException>(error);
    }
}
