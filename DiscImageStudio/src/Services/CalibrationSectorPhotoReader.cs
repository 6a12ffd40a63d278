/*
 * Measures how the sector pattern in a rectified, square photo lines up with a candidate set of
 * parameters. It reads colour along 720 rays from the image centre. For each visible ring it
 * builds an ink profile and a white profile at the radii that the candidate parameters predict. It
 * then gives CalibrationSectorScaleFitter a shift callback that compares the photo at any radius
 * with the ink pattern interpolated from the two nearest rings. The local functions all share the
 * pixel buffer, centre, scale, direction table and strips.
 */
using System.Numerics;
using System.Windows.Media.Imaging;
using DiscImageStudio.Core.Calibration;

namespace DiscImageStudio.Services;

/// <summary>
///     Samples the apparent sector pitch of a rectified Direct (f-theta) photo without relying on alignment artwork.
/// </summary>
internal static class CalibrationSectorPhotoReader
{
    /// <summary>
    /// 720 rays gives half-degree steps; the direction table, every profile and Smooth's
    /// wrap-around all use this count.
    /// </summary>
    private const int AngleCount = 720;

    /// <summary>
    ///     Verifies an already rectified Direct photograph by correlating its actual tangential bands.
    /// </summary>
    /// <param name="rectified">Square, scale-sensitive rectified photograph.</param>
    /// <param name="canvasRadiusMm">Apparent paper radius of the unscaled rectified square.</param>
    /// <param name="target">Direct target with intended band radii.</param>
    /// <param name="apparent">Candidate apparent Direct parameters.</param>
    /// <param name="token">Cancellation support.</param>
    /// <returns>Plausible sampled Direct scale ratio and residual, when defined.</returns>
    public static CalibrationSectorScaleResult Verify(BitmapSource rectified, double canvasRadiusMm, CalibrationTarget target, CalibrationParameters apparent, CancellationToken token)
    {
        int size;
        byte[] pixels;
        {
            // Converting to Bgra32 gives the four-byte blue, green, red, alpha layout that At
            // reads.
            BitmapSource source = rectified.Format == System.Windows.Media.PixelFormats.Bgra32 ? rectified : new FormatConvertedBitmap(rectified, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            size = source.PixelWidth;
            if (size != source.PixelHeight)
            {
                throw new ArgumentException("扇区校验需要矫正后的正方形照片。");
            }

            // A target with no angular reference, or a non-positive or non-finite canvas radius,
            // returns an Ambiguous result before any pixels are copied.
            if (!target.HasAngularReference || !double.IsFinite(canvasRadiusMm) || canvasRadiusMm <= 0)
            {
                return new CalibrationSectorScaleResult(null, 0, 0, 0, 0, 0, CalibrationSectorScaleStatus.Ambiguous);
            }

            // The checked multiply throws on overflow instead of allocating a wrapped, too-small
            // buffer.
            pixels = new byte[checked(size * size * 4)];
            source.CopyPixels(pixels, size * 4, 0);
        }
        // The centre lies between pixel centres, for example 499.5 for a 1000-pixel image; with a
        // 60 mm radius over 1200 pixels, mmPerPixel is 0.1.
        double centre = (size - 1) / 2d;
        double mmPerPixel = 2 * canvasRadiusMm / size;
        Complex[] direction = Enumerable.Range(0, AngleCount).Select(i => Complex.FromPolarCoordinates(1, 2 * Math.PI * i / AngleCount)).ToArray();
        // The mapping turns intended paper coordinates into apparent ones under the candidate
        // parameters; ApparentRadius maps a point on the x axis and takes its distance from the
        // origin.
        Func<CalibrationPoint, CalibrationPoint> map = target.CreateMapping(apparent, 0);
        Strip[] strips = target.VisibleRings.Select(ring =>
        {
            token.ThrowIfCancellationRequested();
            double radius = ring.RadiusMm;
            double width = ring.WidthMm;
            // Three samples within ±15% of the band width capture ink, and two at ±60% fall
            // outside the band as local white; subtracting the white cancels paper tint and
            // lighting.
            double innerGuide = ApparentRadius(radius - .15 * width);
            double ringCentre = ApparentRadius(radius);
            double outerGuide = ApparentRadius(radius + .15 * width);
            double leftWhite = ApparentRadius(radius - width * .6);
            double rightWhite = ApparentRadius(radius + width * .6);
            Vector3[] whiteProfile = new Vector3[AngleCount];
            Vector3[] inkProfile = new Vector3[AngleCount];
            for (int angle = 0; angle < AngleCount; angle++)
            {
                whiteProfile[angle] = (Sample(leftWhite, angle) + Sample(rightWhite, angle)) / 2;
                inkProfile[angle] = (Sample(innerGuide, angle) + Sample(ringCentre, angle) + Sample(outerGuide, angle)) / 3 - whiteProfile[angle];
            }
            return new Strip(ringCentre, Smooth(whiteProfile), Smooth(inkProfile));
        }).ToArray();
        double ApparentRadius(double source)
        {
            CalibrationPoint point = map(new CalibrationPoint(source, 0));
            return Math.Sqrt(point.X * point.X + point.Y * point.Y);
        }
        Complex Shift(double radius)
        {
            int interval = 0;
            // The search clamps to the last pair of rings, so radii beyond the outermost strip
            // reuse it and t clamps to 1.
            while (interval < strips.Length - 2 && radius > strips[interval + 1].RadiusMm)
            {
                interval++;
            }
            Strip low = strips[interval];
            Strip high = strips[interval + 1];
            float t = (float)Math.Clamp((radius - low.RadiusMm) / (high.RadiusMm - low.RadiusMm), 0, 1);
            Complex sum = Complex.Zero;
            double weight = 0;
            for (int angle = 0; angle < AngleCount; angle++)
            {
                Vector3 lowInk = low.Ink[angle], highInk = high.Ink[angle];
                float lowMagnitude = lowInk.Length(), highMagnitude = highInk.Length();
                double correlation = Vector3.Dot(lowInk, highInk) / (lowMagnitude * highMagnitude + .0001);
                // The gate goes from 0 at a weaker magnitude of 6 to 1 at 14, and from 0 at a
                // correlation of 0.25 to 1 at 0.70; angles where the rings are faint or disagree
                // are skipped.
                double gate = Math.Clamp((Math.Min(lowMagnitude, highMagnitude) - 6) / 8, 0, 1) * Math.Clamp((correlation - .25) / .45, 0, 1);
                if (gate == 0)
                {
                    continue;
                }
                Vector3 ink = Vector3.Lerp(lowInk, highInk, t);
                // This projects the photo minus the interpolated white onto the interpolated ink:
                // about 1 looks like ink and about 0 looks like paper; the +16 damps faint ink.
                double preference = Math.Clamp(Vector3.Dot(Sample(radius, angle) - Vector3.Lerp(low.White[angle], high.White[angle], t), ink) / (ink.LengthSquared() + 16), -.4, 1.4);
                // Each angle pushes the sum towards its direction when the photo is inkier than
                // halfway, and away from it when the photo is whiter.
                sum += direction[angle] * Math.Clamp(gate * (preference - .5), -.5, .5);
                weight += gate;
            }
            // Less than 57.6 total gate (8% of 720) gives zero; otherwise the sum is divided by
            // the ray count, not by the weight.
            return weight < AngleCount * .08 ? Complex.Zero : sum / AngleCount;
        }
        return CalibrationSectorScaleFitter.Verify(target, apparent, mmPerPixel, Shift, token);
        Vector3 Sample(double radius, int angle)
        {
            double pixelRadius = radius / mmPerPixel;
            double x = centre + pixelRadius * direction[angle].Real;
            double y = centre + pixelRadius * direction[angle].Imaginary;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            // The unsigned compare rejects negative indices and the last row and column, so the +1
            // neighbours stay in range; points off the image read as black.
            if ((uint)x0 >= (uint)(size - 1) || (uint)y0 >= (uint)(size - 1))
            {
                return Vector3.Zero;
            }
            float fx = (float)(x - x0), fy = (float)(y - y0);
            int index0 = (y0 * size + x0) * 4;
            int index1 = index0 + size * 4;
            return Vector3.Lerp(
                Vector3.Lerp(At(index0), At(index0 + 4), fx),
                Vector3.Lerp(At(index1), At(index1 + 4), fx), fy);
        }
        // Reorders the stored blue, green, red bytes into red, green, blue.
        Vector3 At(int p) => new(pixels[p + 2], pixels[p + 1], pixels[p]);
    }

    /// <summary>
    /// Applies a circular 13-tap Gaussian with weights exp(-k²/8) and normalises by the weight sum,
    /// so a constant profile is unchanged; at angle 0, offset -6 reads index 714.
    /// </summary>
    private static Vector3[] Smooth(Vector3[] values)
    {
        Vector3[] result = new Vector3[AngleCount];
        for (int offset = -6; offset <= 6; offset++)
        {
            float weight = (float)Math.Exp(-(offset * offset) / 8.0);
            for (int angle = 0; angle < AngleCount; angle++)
            {
                result[angle] += weight * values[(angle + offset + AngleCount) % AngleCount];
            }
        }
        float sumWeight = (float)Enumerable.Range(-6, 13).Sum(j => Math.Exp(-(j * j) / 8.0));
        for (int i = 0; i < AngleCount; i++)
        {
            result[i] /= sumWeight;
        }
        return result;
    }

    private sealed record Strip(double RadiusMm, Vector3[] White, Vector3[] Ink);
}
