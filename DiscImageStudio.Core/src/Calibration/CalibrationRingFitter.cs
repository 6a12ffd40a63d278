/*
 * Fits a disc's inner and outer radii to radii the user measured on calibration rings. MeasureArc
 * turns three clicked points into one radius. ValidateObservations checks a stored set of
 * observations and recomputes each radius from its saved points. Fit validates the set and gives
 * each observation a position along the spiral (progress). It then checks the radial order and, on
 * wide-band targets, that the middle edges agree with the outer ones. Finally it refines only
 * InnerRadiusMm and OuterRadiusMm with damped Gauss–Newton steps. GetWideBandIntervals derives
 * widths, spacings and pitches from the same edge readings.
 */
namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// Fits the true disc geometry from selected measured ring radii.
/// </summary>
public static class CalibrationRingFitter
{
    /// <summary>
    /// Edge ids below the band count are inner edges and the rest are outer edges (see
    /// WideEdgeProgress). With three address bands, this order alternates inner and outer edges
    /// band by band, so consecutive entries bound a band and then a gap.
    /// </summary>
    public static IReadOnlyList<int> WideBandEdgeOrder { get; } = Array.AsReadOnly(new[] { 0, 3, 1, 4, 2, 5 });
    /// <summary>Wide-band edge count: two per visible ring.</summary>
    public static int MeasurementCount(CalibrationTarget target)
        => target.HasWideAddressBands ? 2 * target.VisibleRings.Count : target.VisibleRings.Count;

    /// <summary>Measures one drawn arc from three points on the band edge.</summary>
    public static double MeasureArc(
        IReadOnlyList<CalibrationPoint> points,
        double physicalOuterRadiusMm)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count != 3)
        {
            throw new ArgumentException("请沿同一条圆环的内缘标出三个点。");
        }

        // The bound must exceed 7.5 so that the accepted radius range [7.5, bound] is not empty.
        if (!double.IsFinite(physicalOuterRadiusMm) || physicalOuterRadiusMm <= 7.5)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalOuterRadiusMm));
        }

        Span<double> radii = stackalloc double[3], angles = stackalloc double[3];
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            // A null point becomes NaN so that it fails the same finiteness check as a point with
            // bad coordinates.
            var radius = point == null ? double.NaN : double.Hypot(point.X, point.Y);
            if (!double.IsFinite(radius) ||
                radius < 7.5 ||
                radius > physicalOuterRadiusMm)
            {
                throw new ArgumentException("圆弧采样点必须位于中心孔与盘片外缘之间。");
            }

            radii[index] = radius;
            angles[index] = Math.Atan2(point.Y, point.X);
        }

        var largestGap = 0.0;
        for (var index = 1; index < angles.Length; index++)
        {
            for (var previous = 0; previous < index; previous++)
            {
                // IEEERemainder by 2π wraps the raw difference into [-π, π], so the absolute value
                // is the shorter angular separation. For example, angles of 179° and -179° give
                // 2°, not 358°.
                var gap = Math.Abs(Math.IEEERemainder(
                    angles[index] - angles[previous],
                    2 * Math.PI));
                // Any pair closer than 1° is rejected. The largest separation must also reach
                // π/30, which is 6°.
                if (gap < 1.0 * Math.PI / 180.0)
                {
                    throw new ArgumentException("三个采样点靠得太近，请沿同一条圆弧分散选点。");
                }

                largestGap = Math.Max(largestGap, gap);
            }
        }

        if (largestGap < Math.PI / 30.0)
        {
            throw new ArgumentException("三个采样点靠得太近，请沿同一条圆弧分散选点。");
        }
        // After sorting, radii[0] is the minimum and radii[2] the maximum. For example, 23.1, 23.3
        // and 23.5 mm spread by 0.4 mm, which passes, and the method returns their mean, 23.3.
        radii.Sort();
        if (radii[2] - radii[0] > 0.5)
        {
            throw new ArgumentException("三个采样点的半径相差过大，请重新对准同一圈的内缘。");
        }
        return (radii[0] + radii[1] + radii[2]) / 3.0;
    }

    /// <summary>Rejects collections that cannot determine a circular annulus.</summary>
    public static void ValidateObservations(
        CalibrationTarget target,
        IReadOnlyList<CalibrationRingObservation> observations,
        double physicalOuterRadiusMm = 1000)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(observations);
        if (!double.IsFinite(physicalOuterRadiusMm) || physicalOuterRadiusMm <= 7.5)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalOuterRadiusMm));
        }

        // The Any predicate records each RingIndex in the set, so a duplicate index fails Add. The
        // uint casts fold negative indices into the upper-bound test. Radii must lie in (0,
        // bound].
        var indices = new HashSet<int>();
        var maxIndex = MeasurementCount(target);
        if (observations.Count > maxIndex
            || observations.Any(p => p == null
                || (uint)p.RingIndex >= (uint)maxIndex
                || !indices.Add(p.RingIndex)
                || !double.IsFinite(p.RadiusMm)
                || p.RadiusMm <= 0
                || p.RadiusMm > physicalOuterRadiusMm))
        {
            throw new ArgumentException("圆环编号或实测半径无效。");
        }

        // The points are checked only after every observation has passed the index and radius
        // checks above.
        foreach (var observation in observations)
        {
            // An observation without points is accepted on its stored radius alone.
            if (observation.Points == null)
            {
                continue;
            }

            double radius;
            // Wide-band targets accept a single point, whose distance from the origin is the
            // radius. That radius is capped at the smaller of 60 mm and the bound.
            if (target.HasWideAddressBands && observation.Points.Count == 1)
            {
                var point = observation.Points[0];
                radius = point == null ? double.NaN : double.Hypot(point.X, point.Y);
                if (!double.IsFinite(radius) || radius < 7.5
                    || radius > Math.Min(60.0, physicalOuterRadiusMm))
                {
                    throw new ArgumentException("圆弧采样点必须位于中心孔与盘片外缘之间。");
                }
            }
            else
            {
                radius = MeasureArc(observation.Points, physicalOuterRadiusMm);
            }
            // The stored radius must equal the radius recomputed from the points to within 1e-6
            // mm.
            if (Math.Abs(radius - observation.RadiusMm) > 1e-6)
            {
                throw new ArgumentException("保存的圆弧采样点与实测半径不一致。");
            }
        }
    }

    public static CalibrationFitResult Fit(
        CalibrationTarget target,
        IReadOnlyList<CalibrationRingObservation> observations,
        CancellationToken cancellationToken = default)
    {
        ValidateObservations(target, observations, 1000);
        cancellationToken.ThrowIfCancellationRequested();
        // The fit starts from the target's nominal parameters and changes only the two radii.
        var parameters = target.ParametersForGeometry(target.Parameters);
        double[] progress;
        double cost;
        double rms;
        CalibrationRingObservation[] ordered;

        if (target.HasWideAddressBands)
        {
            if (!HasRequiredWideBandEdges(target, observations.Select(p => p.RingIndex)))
            {
                // The schema-11 message is used when every reading is an inner edge. Otherwise the
                // user is asked for both edges of the bands.
                return Failed(target.SchemaVersion == 11
                    && observations.All(p => p.RingIndex < target.VisibleRings.Count)
                    ? "请量取最内和最外两条宽带靠盘心的边缘。"
                    : "请量取第 1、3 条深带各自的内缘和外缘。");
            }

            // Edges are sorted by spiral progress. The progress array is built in the same order,
            // so index i in both arrays refers to the same observation.
            ordered = observations.OrderBy(p => WideEdgeProgress(target, p.RingIndex)).ToArray();
            progress = ordered.Select(p => WideEdgeProgress(target, p.RingIndex)).ToArray();
        }
        else
        {
            if (observations.Count < 3)
            {
                return Failed("请至少对准三条圆环，并包含靠内与靠外的圆环。");
            }

            ordered = observations.OrderBy(p => p.RingIndex).ToArray();
            // Progress comes from each ring's nominal inner radius, not from the measured radius,
            // which is what the fit compares against.
            var selectedRadii = ordered.Select(p => target.VisibleRings[p.RingIndex].InnerRadiusMm).ToArray();
            // The chosen rings must span at least 30% of the nominal radius range. For example,
            // nominal radii of 22 and 58 mm need a span of at least 10.8 mm.
            if (selectedRadii[^1] - selectedRadii[0] <
                0.3 * (parameters.OuterRadiusMm - parameters.InnerRadiusMm))
            {
                return Failed("所选圆环过于集中，请补选靠内或靠外的圆环。");
            }

            progress = selectedRadii.Select(new CalibrationGeometry(parameters).ProgressAtRadius).ToArray();
        }

        // Measured radii must strictly increase with progress. Two equal radii also fail.
        for (var index = 1; index < ordered.Length; index++)
        {
            if (ordered[index].RadiusMm <= ordered[index - 1].RadiusMm)
            {
                return Failed(target.HasWideAddressBands
                    ? "交界的径向顺序不符，请核对带号和内外缘。"
                    : "实测圆环的内外顺序不符，请检查编号或重新拖动圆弧。");
            }
        }
        if (target.HasWideAddressBands)
        {
            // Each interior edge is compared with the radius interpolated from the first and last
            // edges. This loop runs only when there are at least three edges.
            for (var index = 1; index < ordered.Length - 1; index++)
            {
                var predicted = InterpolateWideRadius(
                    progress[index], progress[0], ordered[0].RadiusMm,
                    progress[^1], ordered[^1].RadiusMm);
                if (Math.Abs(ordered[index].RadiusMm - predicted) > 0.4)
                {
                    var message = target.SchemaVersion == 11
                            && ordered[^1].RingIndex == target.VisibleRings.Count - 1
                        ? "中间带的位置与内外两带相差超过 0.40 mm，请核对圈号、内缘和照片矫正。"
                        : "交界位置与其余边缘推算的位置相差超过 0.40 mm，请核对带号和读边。";
                    return Failed(message);
                }
            }
        }

        // A residual is the model radius at a progress value (Item1 of AtProgress) minus the
        // measured radius, paired by index with ordered.
        double[] Residuals(CalibrationParameters candidate)
        {
            var geometry = new CalibrationGeometry(candidate);
            return progress
                .Select((q, i) => geometry.AtProgress(q).Item1 - ordered[i].RadiusMm)
                .ToArray();
        }

        var residuals = Residuals(parameters);
        var totalCost = residuals.Sum(r => r * r);
        // Each iteration builds a forward-difference Jacobian over the two radii, solves the 2×2
        // normal equations and backtracks until the cost drops, for at most 30 iterations.
        for (var iteration = 0; iteration < 30; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var length = parameters.OuterRadiusMm - parameters.InnerRadiusMm;
            // The perturbation is at most 0.0001 mm and at most a quarter of both the current
            // length and the room left below TrackLengthMm.
            var radiusStep = Math.Min(
                0.0001,
                Math.Min(length, parameters.TrackLengthMm - length) / 4);
            // For BluRay, if stepping the outer radius outward would pass 60 mm, the step goes
            // inward instead. Dividing by the signed outwardStep keeps the derivative's sign
            // correct.
            var atBluRayLimit =
                parameters.Kind == CalibrationDiscKind.BluRay &&
                parameters.OuterRadiusMm + radiusStep > 60.0;
            var outwardStep = atBluRayLimit ? -radiusStep : radiusStep;

            var innerPerturbation = Residuals(parameters with
            {
                InnerRadiusMm = parameters.InnerRadiusMm + radiusStep
            });
            var outerPerturbation = Residuals(parameters with
            {
                OuterRadiusMm = parameters.OuterRadiusMm + outwardStep
            });
            // a, b and c are the entries of JᵀJ, and the two rhs sums are Jᵀr.
            var a = 0.0;
            var b = 0.0;
            var c = 0.0;
            var rhsInner = 0.0;
            var rhsOuter = 0.0;
            for (var index = 0; index < residuals.Length; index++)
            {
                var innerJ = (innerPerturbation[index] - residuals[index]) / radiusStep;
                var outerJ = (outerPerturbation[index] - residuals[index]) / outwardStep;
                a += innerJ * innerJ;
                b += innerJ * outerJ;
                c += outerJ * outerJ;
                rhsInner += innerJ * residuals[index];
                rhsOuter += outerJ * residuals[index];
            }

            // Comparing against a·c rejects near-parallel Jacobian columns, where changing either
            // radius moves the residuals almost alike, not just an exact zero determinant.
            var determinant = a * c - b * b;
            if (!double.IsFinite(determinant) ||
                determinant <= 1e-12 * a * c)
            {
                return Failed("圆环无法拟合出有效的内外半径，请检查所选圆弧。");
            }

            // Cramer's rule solves [a b; b c]·step = −[rhsInner; rhsOuter].
            var innerStep = (b * rhsOuter - c * rhsInner) / determinant;
            var outerStep = (b * rhsInner - a * rhsOuter) / determinant;
            var updateSize = Math.Max(Math.Abs(innerStep), Math.Abs(outerStep));
            if (!double.IsFinite(updateSize))
            {
                return Failed("圆环无法拟合出有效的内外半径，请检查所选圆弧。");
            }
            // A largest step component below 1e-8 mm counts as converged.
            if (updateSize < 1e-8)
            {
                break;
            }

            var accepted = false;
            // The scale halves from 1 down to 1/1024, giving eleven tries, and stops at the first
            // scale that yields a valid, cheaper candidate.
            for (var scale = 1.0; scale >=
                 1.0 / 1024; scale /= 2)
            {
                var candidate = parameters with
                {
                    InnerRadiusMm = parameters.InnerRadiusMm + scale * innerStep,
                    OuterRadiusMm = parameters.OuterRadiusMm + scale * outerStep
                };
                // A candidate is skipped if the inner radius is not positive, the radii are not
                // increasing, the length reaches TrackLengthMm, or a BluRay outer radius exceeds
                // 60 mm.
                if (candidate.InnerRadiusMm <= 0 || candidate.OuterRadiusMm <= candidate.InnerRadiusMm
                    || candidate.OuterRadiusMm - candidate.InnerRadiusMm >= candidate.TrackLengthMm
                    || (candidate.Kind == CalibrationDiscKind.BluRay &&
                        candidate.OuterRadiusMm > 60.0))
                {
                    continue;
                }

                var candidateResiduals = Residuals(candidate);
                var candidateCost = candidateResiduals.Sum(r => r * r);
                // The cost must strictly decrease. An equal cost is not accepted.
                if (!double.IsFinite(candidateCost) || candidateCost >= totalCost)
                {
                    continue;
                }

                parameters = candidate;
                residuals = candidateResiduals;
                totalCost = candidateCost;
                accepted = true;
                break;
            }

            if (!accepted)
            {
                // When no scale helps, a step below 1e-5 mm is treated as convergence. A larger
                // step is reported as a failure.
                if (updateSize < 1e-5)
                {
                    break;
                }

                return Failed("圆环无法拟合出有效的内外半径，请检查所选圆弧。");
            }
        }

        cost = totalCost;
        // The RMS is the square root of the mean squared residual over all observations.
        rms = Math.Sqrt(cost / residuals.Length);
        // Wide-band fits must land within [7.5, 60] mm, with a tiny tolerance on the outer limit.
        if (target.HasWideAddressBands && (parameters.InnerRadiusMm < 7.5
            || parameters.OuterRadiusMm > 60.00000001))
        {
            return Failed("宽带反推的半径超出盘片的可测范围，请核对照片尺度和交界。");
        }
        // A single candidate carries the fitted parameters, RMS, cost and largest absolute
        // residual.
        var candidates = new[]
        {
            new CalibrationFitCandidate(
                parameters,
                0,
                rms,
                cost,
                residuals.Max(Math.Abs),
                0)
        };
        return new CalibrationFitResult(true, parameters, 0, rms, candidates, Array.Empty<string>());
    }

    /// <summary>
    /// A failure has no parameters, infinite RMS, no candidates and exactly one warning.
    /// </summary>
    private static CalibrationFitResult Failed(string warning)
        => new(false, null, 0, double.PositiveInfinity, Array.Empty<CalibrationFitCandidate>(), new[] { warning });

    /// <summary>
    /// Whether a wide-band measurement set contains every edge read the fit
    /// needs: the inner edges of the first and last bands, plus either the
    /// matching outer edges or, on field-stop targets, inner edges only.
    /// </summary>
    public static bool HasRequiredWideBandEdges(CalibrationTarget target, IEnumerable<int> measuredEdgeIds)
    {
        if (!target.HasWideAddressBands)
        {
            return false;
        }

        // Duplicate ids collapse here. Any id outside [0, 2·bands) makes the set invalid.
        var measured = measuredEdgeIds.ToHashSet();
        var addressBands = target.WideAddressBands.Count;
        if (measured.Any(id => (uint)id >= (uint)(2 * addressBands)))
        {
            return false;
        }

        // The inner edges of the first band (id 0) and the last band (id bands−1) are always
        // required.
        if (!measured.Contains(0) || !measured.Contains(addressBands - 1))
        {
            return false;
        }
        // && binds tighter than ||. The set passes either on schema 11 with inner edges only, or
        // when the outer edges of the first and last bands are present. With three bands, {0, 2}
        // passes only on schema 11, while {0, 2, 3, 5} passes on any schema.
        return target.SchemaVersion == 11
            && measured.All(id => id < addressBands)
            || measured.Contains(addressBands) && measured.Contains(2 * addressBands - 1);
    }

    /// <summary>Progress of a wide-band edge: outer edges sit at their
    /// band's end of the spiral, inner edges at the start.</summary>
    private static double WideEdgeProgress(CalibrationTarget target, int id)
    {
        var addressBands = target.WideAddressBands.Count;
        // Ids at or above the band count map to band (id − bands) and use that band's Outer
        // progress.
        return id >= addressBands ? target.WideBandProgress(id - addressBands).Outer : target.WideBandProgress(id).Inner;
    }

    /// <summary>Radius along the spiral for normalised progress in one disc edge segment.</summary>
    private static double InterpolateWideRadius(
        double q, double q0, double r0, double q1, double r1)
    {
        // The squared radius is linear in progress, so the radius follows a square root. For
        // example, r0 = 20 and r1 = 40 at fraction 0.5 give √1000 ≈ 31.62, not 30.
        var fraction = (q - q0) / (q1 - q0);
        return Math.Sqrt((1 - fraction) * r0 * r0 + fraction * r1 * r1);
    }

    /// <summary>
    /// Derived widths from measured edges: alternating band widths and gaps
    /// in edge order, spacings between adjacent inner edges, and the
    /// inner-edge pitch predicted from the first and last outer edges.
    /// </summary>
    public static CalibrationWideBandIntervals GetWideBandIntervals(
        CalibrationTarget target,
        IReadOnlyList<CalibrationRingObservation> observations)
    {
        if (!target.HasWideAddressBands)
        {
            throw DiagnosticMessage.Argument($"当前标靶没有宽定位环。", nameof(target));
        }

        ValidateObservations(target, observations, 1000);
        var addressBands = target.WideAddressBands.Count;
        // Radii are indexed by edge id, and an edge that was not measured stays null.
        var radii = new double?[2 * addressBands];
        foreach (var observation in observations)
        {
            radii[observation.RingIndex] = observation.RadiusMm;
        }

        // Width is null if either edge is missing, because lifted arithmetic yields null and fails
        // the pattern. It is also null if the difference is not positive.
        double? Width(int from, int to) => radii[to] - radii[from] is > 0 and var width ? width : null;

        var widths = new double?[WideBandEdgeOrder.Count - 1];
        var spacings = new double?[addressBands - 1];
        var pitches = new double?[addressBands - 1];
        for (var index = 0; index < widths.Length; index++)
        {
            widths[index] = Width(WideBandEdgeOrder[index], WideBandEdgeOrder[index + 1]);
        }
        for (var index = 0; index < spacings.Length; index++)
        {
            // Spacings are taken between inner edges of adjacent bands, ids 0 to bands−1.
            spacings[index] = Width(index, index + 1);
        }

        double firstOuter, lastOuter;

        // Inner-edge radii are predicted by interpolating between the outer edges of the first and
        // last bands. The function is called only after firstOuter and lastOuter are assigned.
        double PredictedInner(int x) => InterpolateWideRadius(
            target.WideBandProgress(x).Inner, target.WideBandProgress(0).Outer, firstOuter,
            target.WideBandProgress(addressBands - 1).Outer, lastOuter);

        // radii[^1] is the outer edge of the last band. Pitches are computed only when both outer
        // edges are present and increase outward.
        if (radii[addressBands] is { } first && radii[^1] is { } last && last > first)
        {
            firstOuter = first;
            lastOuter = last;
            for (var index = 0; index < pitches.Length; index++)
            {
                var pitch = PredictedInner(index + 1) - PredictedInner(index);
                // Only finite, positive pitches are kept. The others stay null.
                if (double.IsFinite(pitch) && pitch > 0)
                {
                    pitches[index] = pitch;
                }
            }
        }

        return new CalibrationWideBandIntervals(widths, spacings, pitches);
    }
}

public sealed record CalibrationSectorScaleResult(
    CalibrationParameters? Corrected,
    double ApparentOverPhysical,
    double InnerScale,
    double OuterScale,
    double InnerCoherence,
    double OuterCoherence,
    CalibrationSectorScaleStatus Status = CalibrationSectorScaleStatus.Unresolved)
{
    /// <summary>
    /// Success depends only on whether corrected parameters are present, whatever Status holds.
    /// </summary>
    public bool Succeeded => Corrected is not null;
}
