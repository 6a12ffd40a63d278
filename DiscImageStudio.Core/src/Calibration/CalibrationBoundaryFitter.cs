/*
 * Fits the inner and outer boundary radii of a half-black, half-white calibration pattern to
 * boundary segments traced in centre-origin coordinates. Fit first validates the input and sorts
 * segments into continuous ones and extended ones. Prepare turns each point into a Datum holding
 * its radius, unwrapped angle, local scale and weight, and IndependentWeights then reweights
 * segments that overlap in radius. A linearised grid cost built by BuildFastGroups and FastCost
 * picks local minima, and each minimum seeds Refine on the exact Evaluate cost, which uses model
 * phases from CalibrationCrossModel. Input that fails argument checks throws, while fitting
 * problems come back as a failed result carrying a message or as warnings that block success.
 */
using System.Diagnostics.CodeAnalysis;

namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// v13 的分段黑白边界拟合。每段点只以最小二乘估计自己的半径相位和一个线性局部缩放。
/// 候选排序只用绕段排列不变的支撑计数、段内残差 RMS 和一条保守的非像素分辨率下界。
/// </summary>
public static class CalibrationBoundaryFitter
{
    // 连续型片段至少 6 点；另可用两段不同半径的长片段互相约束。
    public const int MinimumSegments = 4;
    /// <summary>
    /// A segment with at least this many points is usable; fewer points in any non-empty segment
    /// rejects the whole set.
    /// </summary>
    public const int MinimumPointsPerSegment = 3;
    /// <summary>
    /// Distinct-point count needed for a continuous or extended segment; with this many points a
    /// single segment passes HasEnoughPoints.
    /// </summary>
    public const int MinimumContinuousPoints = 6;
    public const int MinimumExtendedSegments = 2;
    /// <summary>
    /// Fraction of drawing width an extended segment must span; Fit also reuses the value as a
    /// floor for the inner search bound and as the minimum gap between the inner and outer bounds.
    /// </summary>
    public const double MinimumExtendedCoverage = 0.10;
    /// <summary>
    /// Fraction of drawing width that a continuous segment, and the union of all prepared data,
    /// must span radially.
    /// </summary>
    public const double MinimumCoverage = 0.55;
    // 分段中标只在粗标结果附近 ±0.05 mm 内搜索。
    public const double MaximumRadiusRangeMm = 0.05;

    /// <summary>检查片段点数量是否已足以显示候选模型。</summary>
    public static bool HasEnoughPoints(IReadOnlyList<CalibrationBoundarySegment> segments)
    {
        // Empty segments are ignored. The rest must each have 3 or more points and be either 4 or
        // more in number or include one with 6 or more points. Point counts (6, 3) pass, (3, 3, 3)
        // fails, and an all-empty list fails.
        ArgumentNullException.ThrowIfNull(segments);
        var nonEmpty = segments.Where(s => s.Points.Count > 0).ToArray();
        return nonEmpty.Length > 0 && nonEmpty.All(s => s.Points.Count >= MinimumPointsPerSegment) &&
               (nonEmpty.Length >= MinimumSegments || nonEmpty.Any(s => s.Points.Count >= MinimumContinuousPoints));
    }

    /// <summary>在进入界面或拟合前拒绝明显损坏的片段输入。</summary>
    public static void ValidateSegments(
        CalibrationTarget target,
        IReadOnlyList<CalibrationBoundarySegment> segments)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(segments);
        // Caps segments at 64, and ids must fall in 0..63 and be unique, so a segment id can serve
        // as a small index.
        if (segments.Count > 64) throw new ArgumentException("半盘边界片段不能超过 64 段。");
        var ids = new HashSet<int>();
        var total = 0;
        foreach (var seg in segments)
        {
            if (seg == null || seg.Id is < 0 or > 63 || !ids.Add(seg.Id) || seg.Points == null)
                throw new ArgumentException("边界片段编号无效或重复。");
            // Records without a boundary pattern may still carry segments, but only empty ones.
            if (!target.HasBoundaryPattern && seg.Points.Count > 0)
                throw new ArgumentException("此记录不是半黑半白中标图，不能加入边界片段。");
            total += seg.Points.Count;
            // The running total is checked after each segment, so the error fires as soon as the
            // cumulative count passes 4000.
            if (total > 4000) throw new ArgumentException("边界片段的点数不能超过 4000。");
            foreach (var p in seg.Points)
            {
                // Each point must be finite, within ±1000 on each axis, and at least 0.1 from the
                // origin (0.01 squared), because angle and radius become unstable near the centre.
                if (p == null || !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                    Math.Abs(p.X) > 1000 || Math.Abs(p.Y) > 1000 || p.X * p.X + p.Y * p.Y < 0.01)
                    throw new ArgumentException("边界点坐标无效，请使用矫正后以盘心为原点的坐标。");
            }
        }
    }

    /// <summary>
    /// 拟合内侧/外侧边界半径范围。目标图必须已经完成同质量的显示基准下的整盘 A。
    /// 分段保留各自的局部半径相位，只从另一个完全独立的图案模型读取同一笔边界残差。
    /// </summary>
    public static CalibrationFitResult Fit(
        CalibrationTarget target,
        IReadOnlyList<CalibrationBoundarySegment> segments,
        CalibrationFitOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Validation runs in this order: target, segments, then options. Null options get a
        // default set, which is validated against the target like caller options.
        target.Validate();
        ValidateSegments(target, segments);
        options ??= new(null, 0.02, 0.8, 8, true, MaximumRadiusRangeMm, false, null);
        options.Validate(target);
        cancellationToken.ThrowIfCancellationRequested();
        if (!target.HasBoundaryPattern) return Failed("边界拟合需要对应的中标图案记录。");
        // A caller-supplied range wider than 0.05 mm is refused rather than clamped.
        if (options.RadiusRangeMm > MaximumRadiusRangeMm)
            return Failed("分段中标的半径搜索范围不能超过 ±0.05 mm，请先完成 v13 粗标。");

        var drawingWidth = target.DrawingOuterRadiusMm - target.DrawingInnerRadiusMm;
        // Continuous needs 6 or more distinct points and a radial span of at least 55% of drawing
        // width. With a width of 20, that span is 11, while extended needs only 2. Every
        // continuous id is therefore also extended. The && keeps empty segments away from Max.
        var continuousIds = segments
            .Where(s => s.Points.Distinct().Count() >= MinimumContinuousPoints &&
                        s.Points.Max(Radius) - s.Points.Min(Radius) >= drawingWidth * MinimumCoverage)
            .Select(s => s.Id)
            .ToHashSet();
        var extendedIds = segments
            .Where(s => s.Points.Distinct().Count() >= MinimumContinuousPoints &&
                        s.Points.Max(Radius) - s.Points.Min(Radius) >= drawingWidth * MinimumExtendedCoverage)
            .Select(s => s.Id)
            .ToHashSet();
        // 成对的 10% 长段使用与连续型相同的 6 点阈值，但需在不同半径各一段。不要让重叠片段
        // 因覆盖较短而满足条件：仅靠每段内部线性模型会无法阻止它们沿低不确定方向选择不同绕圈数。
        var extendedPieces = segments.Where(s => extendedIds.Contains(s.Id)).ToArray();
        // True only when two different extended segments occupy radially disjoint ranges; ranges
        // that merely touch at one endpoint still count as disjoint.
        var extendedInput = extendedPieces.Any(a => extendedPieces.Any(b =>
            a.Id != b.Id && (a.Points.Max(Radius) <= b.Points.Min(Radius) ||
                             b.Points.Max(Radius) <= a.Points.Min(Radius))));
        // On failure Prepare returns an empty array, so the failure check must come before any Max
        // or Min over data.
        var data = Prepare(segments, continuousIds, extendedInput, out var failure);
        if (failure != null) return Failed(failure);
        if ((data.Max(d => d.Radius) - data.Min(d => d.Radius)) / drawingWidth < MinimumCoverage)
            return Failed("边界片段需覆盖至少 55% 的绘图半径范围，请在更靠内、靠外的位置各补一段。");

        // 这些独立分组的数量在清洗段点期间即可确定。只有存在明确分隔时才进入较低覆盖且
        // 不依赖同一斜率的两段模式；其搜索条件必须严于无需斜率的连续边界模式。
        var groupMeans = data.GroupBy(d => d.Segment).Select(g => g.Average(d => d.Radius)).Order().ToArray();
        var distinctGroupMeans = 1;
        var lastMean = groupMeans[0];
        foreach (var mean in groupMeans.Skip(1))
            if (mean - lastMean >= 0.5) { distinctGroupMeans++; lastMean = mean; }
        // This count only gates input that has no continuous segment and no disjoint extended
        // pair.
        if (continuousIds.Count == 0 && !extendedInput && distinctGroupMeans < MinimumSegments)
            return Failed("片段集中在少数相近半径，请选至少 4 个不同半径位置的边界，避免重复描同一小段。");
        // 不同段若覆盖几乎同一半径范围，则它们的支撑会相互夸大；这时若另有一个与照片一致的
        // 对侧双峰，便会形成犬牙式假解。只接受多个不重复半径区间的独立证据。
        data = IndependentWeights(data, out var independentRegions);
        // Extended-pair input needs 2 independent regions; short-segment-only input needs 4.
        if (continuousIds.Count == 0 && independentRegions < (extendedInput ? MinimumExtendedSegments : MinimumSegments))
            return Failed("多段边界覆盖的是相同的半径范围，请在至少 4 处互不重叠的半径位置选段。");

        // The search may start from options.SearchCenter, but the pitch coefficients always come
        // from the target, so the search moves only the radii.
        var center = (options.SearchCenter ?? target.Parameters) with
        {
            PitchLinear = target.Parameters.PitchLinear,
            PitchQuadratic = target.Parameters.PitchQuadratic,
            PitchCubic = target.Parameters.PitchCubic,
        };
        // Shared by every CalibrationCrossModel built in FastPhases; only the candidate geometry
        // changes between calls.
        var generated = new CalibrationGeometry(target.Parameters);
        // The search box is centre ±range on each radius. Inner 15 and outer 58 with range 0.05
        // give [14.95, 15.05] × [57.95, 58.05]. The lower bounds are floored at 0.10 and kept 0.10
        // apart.
        var lowerInner = Math.Max(MinimumExtendedCoverage, center.InnerRadiusMm - options.RadiusRangeMm);
        var upperInner = center.InnerRadiusMm + options.RadiusRangeMm;
        var lowerOuter = Math.Max(lowerInner + MinimumExtendedCoverage, center.OuterRadiusMm - options.RadiusRangeMm);
        var upperOuter = center.OuterRadiusMm + options.RadiusRangeMm;
        // Huber threshold, in scaled residual units, capped at 0.15.
        var delta = Math.Min(0.15, options.HuberDeltaMm);
        // Prepare numbers segments 0..n-1 consecutively, so this equals the number of used
        // segments, and every group index has points.
        var groupCount = data.Max(d => d.Segment) + 1;

        // 1e-6 mm 的有限差分远小于下界采样间距，能把网格中各候选的系统性切换暴露出来。
        // 每次评估仅沿一条内侧直线和一条外侧直线读取整个候选搜索框的三点精确相位，随后用
        // 不变分组的线性模型近似已经离散变化的各段均值；因此可以进行足够细的穷举下界
        // 评估。不要把下界取得过粗：同一绕圈数内相位变化较小，过粗会遗漏真正的最优候选。
        var origin = FastPhases(center.InnerRadiusMm, center.OuterRadiusMm);
        var p = FastPhases(center.InnerRadiusMm + 1e-6, center.OuterRadiusMm);
        var q = FastPhases(center.InnerRadiusMm, center.OuterRadiusMm + 1e-6);
        if (origin == null || p == null || q == null)
            return Failed("当前半径范围没有有效的盘面模型，请检查生成记录和照片轮廓。");
        var dInner = p.Select((p, i) => (p - origin[i]) / 1e-6).ToArray();
        var dOuter = q.Select((p, i) => (p - origin[i]) / 1e-6).ToArray();
        // 此候选搜索无法可靠处理跨过半圈的角度。把变化限制在 22.5° 内，再用盘模型判断真实绕圈数。
        foreach (var inner in new[] { lowerInner, upperInner })
            foreach (var outer in new[] { lowerOuter, upperOuter })
            {
                // For each of the four box corners, this measures how far the exact phases depart
                // from the linear prediction. Only the spread across points is tested, because a
                // common offset is absorbed by the rotation.
                var corner = FastPhases(inner, outer);
                if (corner == null)
                    return Failed("搜索边界超出有效盘面模型，请缩小中标半径搜索范围。");
                var deltas = corner.Select((p, i) => p - origin[i] -
                                                      (inner - center.InnerRadiusMm) * dInner[i] -
                                                      (outer - center.OuterRadiusMm) * dOuter[i]).ToArray();
                if (deltas.Max() - deltas.Min() > Math.PI / 8)
                    return Failed("当前范围的角度变化过大，无法可靠穷举绕圈候选，请缩小中标半径搜索范围。");
            }
        var fast = BuildFastGroups(data, groupCount, origin, dInner, dOuter);
        // Each axis gets enough grid points to keep per-step phase changes small. The product is
        // capped at 800,000 cells.
        var innerCount = GridCount(upperInner - lowerInner, dInner);
        var outerCount = GridCount(upperOuter - lowerOuter, dOuter);
        if ((long)innerCount * outerCount > 800_000)
            return Failed("当前范围包含过多绕圈候选，请缩小中标半径搜索范围后再算。");
        // Row-major by outer radius: cell (i, j) sits at j*innerCount + i. Offsets passed to
        // FastCost are relative to the centre, because the linear model is expanded there.
        var lower = new double[outerCount * innerCount];
        // GridCount returns at least 17, so the divisor is never zero.
        var stepInner = (upperInner - lowerInner) / (innerCount - 1);
        var stepOuter = (upperOuter - lowerOuter) / (outerCount - 1);
        for (var j = 0; j < outerCount; j++)
        {
            // Cancellation is checked once per outer row, not per cell.
            cancellationToken.ThrowIfCancellationRequested();
            var outer = lowerOuter + j * stepOuter - center.OuterRadiusMm;
            for (var i = 0; i < innerCount; i++)
                lower[j * innerCount + i] = FastCost(fast, lowerInner + i * stepInner - center.InnerRadiusMm, outer);
        }

        var starts = new List<(double Cost, double Inner, double Outer)>();
        // 多段模二平均相位中，围绕真实解的局部极小值不一定是全网格绝对最小值。保留所有
        // 邻域局部极小值作为 Gauss-Newton 起点，后续再精确计算正向 RMS 并按 RMS 排序。
        for (var j = 0; j < outerCount; j++)
            for (var i = 0; i < innerCount; i++)
            {
                // A cell is kept when no neighbour in its clipped 3×3 block is strictly lower.
                // Plateaus therefore yield several starts, which the duplicate check later merges.
                // The break leaves only the x loop; the && local condition stops the y loop.
                var value = lower[j * innerCount + i];
                var local = true;
                for (var y = Math.Max(0, j - 1); y <= Math.Min(outerCount - 1, j + 1) && local; y++)
                    for (var x = Math.Max(0, i - 1); x <= Math.Min(innerCount - 1, i + 1); x++)
                        if (lower[y * innerCount + x] < value) { local = false; break; }
                if (local) starts.Add((value, lowerInner + i * stepInner, lowerOuter + j * stepOuter));
            }

        // Too many starts means the grid cannot separate turn counts, so the fit stops instead of
        // refining them all.
        const int maximumStarts = 8192;
        if (starts.Count > maximumStarts)
            return Failed("当前搜索范围有过多可行绕圈区间，尚未排除歧义，请缩小半径范围或补充较长的边界片段。");
        var solutions = new List<Solution>();
        foreach (var start in starts.OrderBy(s => s.Cost))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each start is re-evaluated with exact phases before refinement. Starts whose refined
            // cost is not finite, for example because they left the box, are dropped.
            var solution = Refine(Evaluate(start.Inner, start.Outer), data, delta,
                (inner, outer) => Evaluate(inner, outer), cancellationToken);
            if (!double.IsFinite(solution.Cost)) continue;
            // Solutions within 1e-6 of each other on both radii count as one, and the lower cost
            // is kept.
            var duplicate = solutions.FindIndex(s =>
                Math.Max(Math.Abs(s.Inner - solution.Inner), Math.Abs(s.Outer - solution.Outer)) < 1e-6);
            if (duplicate < 0) solutions.Add(solution);
            else if (solutions[duplicate].Cost > solution.Cost) solutions[duplicate] = solution;
        }
        // Ranking is by Huber cost, and best is the lowest-cost solution.
        solutions.Sort((a, b) => a.Cost.CompareTo(b.Cost));
        if (solutions.Count == 0) return Failed("这些边界片段没有得到有效参数，请检查点是否位于黑白交界。");
        var best = solutions[0];
        // Candidates report the rotation folded into a half-turn, the largest absolute scaled
        // residual, and how many residuals exceed 3 × delta.
        var candidates = solutions.Take(options.MaxCandidates).Select(s => new CalibrationFitCandidate(
            center with { InnerRadiusMm = s.Inner, OuterRadiusMm = s.Outer }, HalfTurn(s.Rotation), s.Rms, s.Cost,
            s.Residuals.Max(Math.Abs), s.Residuals.Count(e => Math.Abs(e) > 3 * delta))).ToArray();

        // 最终候选必须与半径搜索范围之间保留分辨率余量，否则说明搜索范围无法完成绕圈数
        // 搜索。边界命中不再作为独立一级错误，而是与其它残留歧义一起阻断应用，避免同一
        // 次拟合同时给出两条无法执行的修复指令。
        var boundaryLimited = Math.Min(Math.Min(best.Inner - lowerInner, upperInner - best.Inner),
                                      Math.Min(best.Outer - lowerOuter, upperOuter - best.Outer)) <= options.RadiusRangeMm * 0.002;

        var warnings = new List<string>();
        if (boundaryLimited)
            warnings.Add("最佳候选落在搜索边界，尚不能确认绕圈数，请复核粗标结果或适当调整搜索范围。");
        // Flags a poor overall fit when RMS is above 0.15, or a single outlier when the largest
        // residual exceeds both 0.3 and 4 × RMS.
        if (best.Rms > 0.15 || best.Residuals.Max(Math.Abs) > Math.Max(0.3, best.Rms * 4))
            warnings.Add("边界片段与同一个盘面模型不一致，请检查误点、照片矫正和片段是否跨过了另一条边界。");
        // CRLB 型下界：按有效独立点数扣除自由度后，放宽正向 RMS 的歧义容差。
        var groupResolutionSigma = Math.Max(0.02, best.Rms);
        var effectiveCount = Math.Min(EffectivePointCount(data), independentRegions * 5d);
        var ambiguityGap = groupResolutionSigma * groupResolutionSigma * 12 / Math.Max(1, effectiveCount - 3);
        // 真实解的残留误差本身可能超过分辨率下界，因此另外枚举残留相近的替代区域。
        // 只有补充更长的边界片段可以把候选集合降到 1。
        if (solutions.Skip(1).Any(s => s.Rms * s.Rms <= best.Rms * best.Rms + ambiguityGap &&
                                       Math.Max(Math.Abs(s.Inner - best.Inner), Math.Abs(s.Outer - best.Outer)) > 1.5e-4))
            warnings.Add("仍有不同绕圈数的候选能解释这些片段，请在不同半径补一段更长的清楚边界后再算。");
        // Any warning makes the result unsuccessful with null parameters, but the best rotation,
        // RMS and candidate list are still returned.
        if (warnings.Count > 0)
            return new CalibrationFitResult(false, null, HalfTurn(best.Rotation), best.Rms, candidates, warnings)
                { BoundaryLimited = boundaryLimited };
        // candidates[0] comes from best, because both follow the same sorted order.
        return new CalibrationFitResult(true, candidates[0].Parameters, candidates[0].RotationRadians, best.Rms, candidates, []);

        // Returns null outside the search box, when outer ≤ inner, when the geometry constructor
        // rejects the radii, or when any datum radius has no model sample; Evaluate and Refine
        // read null as an invalid candidate.
        double[]? FastPhases(double inner, double outer)
        {
            if (inner < lowerInner || inner > upperInner || outer < lowerOuter || outer > upperOuter || outer <= inner)
                return null;
            var parameters = center with { InnerRadiusMm = inner, OuterRadiusMm = outer };
            CalibrationGeometry geometry;
            try
            {
                geometry = new CalibrationGeometry(parameters);
            }
            catch (ArgumentException)
            {
                return null;
            }
            // The fourth argument tells the model whether the candidate equals the target
            // parameters exactly, using record equality.
            var model = new CalibrationCrossModel(generated, geometry, target.Parameters.Kind, parameters == target.Parameters, target);
            var phases = new double[data.Length];
            for (var k = 0; k < data.Length; k++)
            {
                if (!model.TryAtRadius(data[k].Radius, out var sample)) return null;
                phases[k] = sample.Phase;
            }
            return phases;
        }

        // Computes the exact cost of one candidate. Residuals are unwrapped angle minus model
        // phase. A rotation modulo π is then removed, and errors are scaled to lengths.
        Solution Evaluate(double inner, double outer)
        {
            var phases = FastPhases(inner, outer);
            if (phases == null) return Invalid(inner, outer);
            var residuals = new double[data.Length];
            var groupSums = new double[groupCount];
            var groupWeights = new double[groupCount];
            for (var k = 0; k < data.Length; k++)
            {
                var datum = data[k];
                residuals[k] = datum.Angle - phases[k];
                // Group means use weight × scale², which matches the squared scaled error used
                // later.
                var w = datum.Weight * datum.Scale * datum.Scale;
                groupSums[datum.Segment] += residuals[k] * w;
                groupWeights[datum.Segment] += w;
            }
            var sumC = 0.0; var sumS = 0.0;
            for (var k = 0; k < groupCount; k++)
            {
                // No group is empty and every scale is at least 0.025, so the divisor is positive.
                groupSums[k] /= groupWeights[k];
                sumC += groupWeights[k] * Math.Cos(2 * groupSums[k]);
                sumS += groupWeights[k] * Math.Sin(2 * groupSums[k]);
            }
            // The doubled-angle circular mean finds a rotation that ignores half-turn ambiguity
            // between segments.
            var rotation = 0.5 * Math.Atan2(sumS, sumC);
            for (var k = 0; k < residuals.Length; k++)
                residuals[k] -= Math.PI * Math.Round((groupSums[data[k].Segment] - rotation) / Math.PI);
            // Up to 8 reweighted passes move the rotation to a Huber-weighted mean, so outliers
            // beyond delta pull less.
            for (var iteration = 0; iteration < 8; iteration++)
            {
                var numerator = 0.0; var denominator = 0.0;
                for (var k = 0; k < data.Length; k++)
                {
                    var error = Math.Abs((residuals[k] - rotation) * data[k].Scale);
                    var w = data[k].Weight * data[k].Scale * data[k].Scale * (error <= delta ? 1 : delta / error);
                    numerator += w * residuals[k];
                    denominator += w;
                }
                var next = numerator / denominator;
                if (Math.Abs(next - rotation) < 1e-12) break;
                rotation = next;
            }
            var scaled = new double[data.Length];
            var cost = 0.0; var squares = 0.0;
            for (var k = 0; k < data.Length; k++)
            {
                // Multiplying the angular error by Scale turns it into an approximate distance
                // from the boundary, which is what delta and the RMS warnings measure.
                var error = scaled[k] = (residuals[k] - rotation) * data[k].Scale;
                var absolute = Math.Abs(error);
                squares += data[k].Weight * error * error;
                cost += data[k].Weight * (absolute <= delta ? error * error / 2 : delta * (absolute - delta / 2));
            }
            // The stored residuals are the scaled errors; Refine differentiates these. The RMS is
            // a weighted RMS because the weights sum to 1.
            return new Solution(inner, outer, rotation, cost, Math.Sqrt(squares), scaled);
        }
    }

    /// <summary>
    /// Segment is the consecutive index among non-empty segments, not the caller's Id. Angle is
    /// unwrapped along the segment. Weight is replaced later by IndependentWeights.
    /// </summary>
    private sealed record Datum(int Segment, double Radius, double Angle, double Scale, double Weight);

    private static Datum[] Prepare(
        IReadOnlyList<CalibrationBoundarySegment> segments,
        IReadOnlySet<int> continuousIds,
        bool extendedInput,
        out string? failure)
    {
        failure = null;
        // Empty segments are dropped here, so Datum segment indices skip them.
        var used = segments.Where(s => s.Points.Count > 0).ToArray();
        if ((continuousIds.Count == 0 && !extendedInput && used.Length < MinimumSegments) ||
            used.Any(s => s.Points.Count < MinimumPointsPerSegment))
        {
            failure = "边界连续可见时，沿同一条边界至少描 6 点并覆盖 55% 半径范围；"
                + "也可描两段各覆盖 10% 半径范围的长边界，每段至少 6 点。"
                + "只有短片段时需至少 4 段，每段至少 3 点。";
            return [];
        }
        var data = new List<Datum>();
        for (var seg = 0; seg < used.Length; seg++)
        {
            // Duplicates are removed and points ordered by radius (ties by X then Y), so the angle
            // unwrapping below follows radial order.
            var pts = used[seg].Points.Distinct().OrderBy(Radius).ThenBy(p => p.X).ThenBy(p => p.Y).ToArray();
            if (pts.Length < MinimumPointsPerSegment) { failure = "每段至少需要 3 个不同位置的点，请沿同一小段边界分散点选。"; return []; }
            var r = pts.Select(p => Math.Sqrt(p.X * p.X + p.Y * p.Y)).ToArray();
            // 边界是逆时针曲线；每段展开角度，避免把许多圈重新折回到半圆内。
            var u = new double[pts.Length];
            // The first angle is offset by π/2; every later angle builds on it incrementally.
            u[0] = Math.Atan2(pts[0].Y, pts[0].X) + Math.PI / 2;
            for (var i = 1; i < pts.Length; i++)
            {
                // Each step is normalised to (-π, π]. A step of 0.95π or more is too ambiguous to
                // unwrap and rejects the input.
                var step = Normalize(Math.Atan2(pts[i].Y, pts[i].X) - Math.Atan2(pts[i - 1].Y, pts[i - 1].X));
                if (Math.Abs(step) > Math.PI * 0.95)
                {
                    failure = "边界上存在接近半圈的点间空隙，请在看得清的同一段交界上补点，看不清连接时请新建片段。";
                    return [];
                }
                u[i] = u[i - 1] + step;
            }
            var meanR = r.Average();
            var meanU = u.Average();
            var rss = 0.0; var rsu = 0.0; var uss = 0.0;
            for (var i = 0; i < pts.Length; i++)
            {
                var x = r[i] - meanR;
                // Angles are multiplied by the mean radius so both axes are lengths before the
                // principal-axis fit.
                var y = meanR * (u[i] - meanU);
                rss += x * x; rsu += x * y; uss += y * y;
            }
            // Rejects segments whose radial span is under 0.03 or whose total spread about the
            // centroid is under 0.3.
            if (r.Max() - r.Min() < 0.03 || Math.Sqrt((rss + uss) / pts.Length) < 0.3)
            {
                failure = "有片段太短，无法判断边界的局部走向，请把这一段的点拉开一些。";
                return [];
            }
            // theta is the principal-axis direction in the (radius, arc length) plane. meanR·cos
            // theta is the factor that turns an angle offset into distance normal to that axis,
            // floored at 0.025.
            var theta = 0.5 * Math.Atan2(2 * rsu, rss - uss);
            var area = Math.Abs(meanR * Math.Cos(theta));
            var scale0 = Math.Max(0.025, area);
            // 若段内跨度足够，则用小窗口拟合半径相位斜率，以线性角度缩落模型取代全局旋转的
            // 较小斜率。这样可随窗口一起移动，而不会被同段固定倾斜揉进一个残差偏置。
            // 较短的连续段往往只能回退到同一小窗口里的固定角度拟合。
            var enoughSpan = pts.Length >= 6 && r.Max() - r.Min() >= 1.0;
            for (var i = 0; i < pts.Length; i++)
            {
                var scale = enoughSpan ? LocalScale(r, u, i) : scale0;
                // Starting weight splits 1 evenly over segments and then over points;
                // IndependentWeights overrides it.
                data.Add(new Datum(seg, r[i], u[i], scale, 1.0 / (used.Length * pts.Length)));
            }
        }
        return data.ToArray();
    }

    /// <summary>
    /// Scale r / sqrt(1 + (r·du/dr)²) converts an angular offset into normal distance on a curve
    /// with that slope. At r = 20, slope 0 gives 20 and slope 0.05 gives 20/√2 ≈ 14.14.
    /// </summary>
    private static double LocalScale(double[] radii, double[] angles, int index)
    {
        // 只用半径最近的 5 个点拟合局部二次曲线并取该点斜率；拟合退化时退回线性斜率，
        // 缩放不低于 0.025。
        var near = Enumerable.Range(0, radii.Length)
            .OrderBy(i => Math.Abs(radii[i] - radii[index])).Take(5).ToArray();
        var meanR = near.Average(i => radii[i]);
        var meanU = near.Average(i => angles[i]);
        var sss = 0.0; var s1 = 0.0; var s2 = 0.0; var sr = 0.0; var sru = 0.0;
        foreach (var i in near)
        {
            var x = radii[i] - meanR;
            var y = angles[i] - meanU;
            var x2 = x * x;
            sss += x2; s1 += x2 * x; s2 += x2 * x2; sr += x * y; sru += x2 * y;
        }
        // On centred radii, these terms solve a weighted-free quadratic fit u ≈ a·x + b·x² + c.
        // cross is the determinant of its normal equations.
        var denom = s2 - sss * sss / near.Length;
        var cross = sss * denom - s1 * s1;
        var slope = sr / Math.Max(sss, 1e-15);
        // If the determinant is tiny relative to its terms, for example when radii repeat, the
        // linear slope already set above is used instead.
        if (cross > Math.Max(1e-20, sss * denom * 1e-8))
        {
            var a = (sr * denom - sru * s1) / cross;
            var b = (sss * sru - sr * s1) / cross;
            slope = a + 2 * b * (radii[index] - meanR);
        }
        return Math.Max(0.025, radii[index] / Math.Sqrt(1 + radii[index] * radii[index] * slope * slope));
    }

    /// <summary>
    /// Per-segment summary of the linear model. Mean, Inner and Outer give the segment's mean
    /// residual as Mean + Inner·di + Outer·do. The six moments give the within-segment sum of
    /// squares as a quadratic form in di and do.
    /// </summary>
    private sealed record FastGroup(
        double Weight, double Mean, double Inner, double Outer,
        double UU, double UI, double UO, double II, double IO, double OO);

    /// <summary>
    /// 为每段只固定插值相位的均值。它保留了候选直线的尺寸和边界相关性，用于极粗下界；
    /// 每个半径仍使用同段缩落的重心，最后计算中仍使用逐点精确相位和局部缩放。
    /// </summary>
    private static FastGroup[] BuildFastGroups(
        Datum[] data, int count, double[] origin, double[] inner, double[] outer)
    {
        // Residuals here are unscaled angles, weighted by weight × scale², the same weighting
        // Evaluate uses for group means.
        var groups = new FastGroup[count];
        for (var group = 0; group < count; group++)
        {
            int[] indices = Enumerable.Range(0, data.Length).Where(i => data[i].Segment == group).ToArray();
            var weight = 0.0;
            var meanU = 0.0; var meanI = 0.0; var meanO = 0.0;
            foreach (var i in indices)
            {
                var w = data[i].Weight * data[i].Scale * data[i].Scale;
                weight += w;
                meanU += w * (data[i].Angle - origin[i]);
                // Stored negated because a larger radius subtracts derivative × offset from the
                // residual.
                meanI -= w * inner[i];
                meanO -= w * outer[i];
            }
            meanU /= weight; meanI /= weight; meanO /= weight;
            var uu = 0.0; var ui = 0.0; var uo = 0.0; var ii = 0.0; var io = 0.0; var oo = 0.0;
            foreach (var i in indices)
            {
                var w = data[i].Weight * data[i].Scale * data[i].Scale;
                var u = data[i].Angle - origin[i] - meanU;
                var a = -inner[i] - meanI;
                var b = -outer[i] - meanO;
                uu += w * u * u; ui += w * u * a; uo += w * u * b;
                ii += w * a * a; io += w * a * b; oo += w * b * b;
            }
            groups[group] = new(weight, meanU, meanI, meanO, uu, ui, uo, ii, io, oo);
        }
        return groups;
    }

    private static Datum[] IndependentWeights(Datum[] data, out int independentRegions)
    {
        // Relies on segment indices being consecutive from 0, so position i in this array equals
        // Datum.Segment.
        var segments = data.GroupBy(d => d.Segment).OrderBy(g => g.Key).Select(g => g.ToArray()).ToArray();
        var low = segments.Select(g => g.Min(p => p.Radius)).ToArray();
        var high = segments.Select(g => g.Max(p => p.Radius)).ToArray();
        var parent = Enumerable.Range(0, segments.Length).ToArray();
        for (var i = 0; i < segments.Length; i++)
            for (var j = i + 1; j < segments.Length; j++)
            {
                // Two segments join a region when their radial overlap exceeds a quarter of the
                // shorter span. [10, 14] and [12, 20] overlap by 2 > 1 and merge; [10, 14] and
                // [13, 20] overlap by exactly 1 and stay apart.
                var overlap = Math.Min(high[i], high[j]) - Math.Max(low[i], low[j]);
                if (overlap > 0.25 * Math.Min(high[i] - low[i], high[j] - low[j]))
                    parent[Find(j)] = Find(i);
            }
        var independent = segments.Select((_, i) => i).GroupBy(Find).ToArray();
        independentRegions = independent.Length;
        var total = independentRegions;
        var groupWeight = new double[segments.Length];
        foreach (var group in independent)
            foreach (var i in group)
                groupWeight[i] = 1.0 / (total * group.Count() * segments[i].Length);
        return data.Select(d => d with { Weight = groupWeight[d.Segment] }).ToArray();

        // Plain union-find root lookup without path compression; segment counts are capped at 64.
        int Find(int i)
        {
            while (parent[i] != i) i = parent[i];
            return i;
        }
    }

    /// <summary>
    /// Points are clustered greedily: a point joins the first cluster whose seed lies within 0.2.
    /// The result is 1/Σw²; four clusters of weight 0.25 each give 4.
    /// </summary>
    private static double EffectivePointCount(Datum[] data)
    {
        var clusters = new List<(double X, double Y, double Weight)>();
        foreach (var d in data)
        {
            var x = d.Radius * Math.Cos(d.Angle);
            var y = d.Radius * Math.Sin(d.Angle);
            var index = clusters.FindIndex(c => (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y) <= 0.2 * 0.2);
            if (index < 0) clusters.Add((x, y, d.Weight));
            else clusters[index] = (clusters[index].X, clusters[index].Y, clusters[index].Weight + d.Weight);
        }
        return 1 / clusters.Sum(c => c.Weight * c.Weight);
    }

    /// <summary>
    /// Grid cost is the within-segment squared residuals plus the weighted variance of the segment
    /// means after each is wrapped to within π/2 of a doubled-angle mean rotation.
    /// </summary>
    private static double FastCost(FastGroup[] groups, double inner, double outer)
    {
        var meanC = 0.0; var meanS = 0.0; var weight = 0.0;
        var rss = 0.0;
        foreach (var g in groups)
        {
            var mean = g.Mean + g.Inner * inner + g.Outer * outer;
            meanC += g.Weight * Math.Cos(2 * mean);
            meanS += g.Weight * Math.Sin(2 * mean);
            weight += g.Weight;
            rss += g.UU + 2 * inner * g.UI + 2 * outer * g.UO +
                   inner * inner * g.II + 2 * inner * outer * g.IO + outer * outer * g.OO;
        }
        var rotation = 0.5 * Math.Atan2(meanS, meanC);
        var wrap = 0.0; var wrap2 = 0.0;
        foreach (var g in groups)
        {
            var mean = g.Mean + g.Inner * inner + g.Outer * outer;
            mean -= Math.PI * Math.Round((mean - rotation) / Math.PI);
            wrap += g.Weight * mean; wrap2 += g.Weight * mean * mean;
        }
        // Clamped at zero because the variance formula can round slightly negative.
        return Math.Max(0, rss + wrap2 - wrap * wrap / weight);
    }

    private static int GridCount(double width, double[] derivative)
    {
        // 网格的绝对下界仅为半径线性/缩落近似误差的稳健估计。二次、三次项分别包含在 A/B 组
        // 离散穷举和 Gauss-Newton 中，不能竟线性噪声扰动把不同候选合并掉。
        return Math.Max(17, 1 + (int)Math.Ceiling(width * (derivative.Max() - derivative.Min()) / (Math.PI / 4)));
    }

    private sealed record Solution(double Inner, double Outer, double Rotation, double Cost, double Rms, double[] Residuals);

    private static Solution Refine(
        Solution seed, Datum[] data, double delta, Func<double, double, Solution> evaluate,
        CancellationToken token)
    {
        // Damped Gauss-Newton on the two radii, using Huber reweighting and finite-difference
        // Jacobians of the scaled residuals, for up to 60 iterations.
        var current = seed;
        var lambda = 1e-4;
        for (var iteration = 0; iteration < 60 && double.IsFinite(current.Cost); iteration++)
        {
            token.ThrowIfCancellationRequested();
            var stepI = 1e-6;
            var stepO = 1e-6;
            var pi = evaluate(current.Inner + stepI, current.Outer);
            var po = evaluate(current.Inner, current.Outer + stepO);
            // A forward probe that leaves the valid region switches to a backward step of the same
            // size. If both fail, refinement stops at the current point.
            if (!double.IsFinite(pi.Cost)) { stepI = -1e-6; pi = evaluate(current.Inner + stepI, current.Outer); }
            if (!double.IsFinite(po.Cost)) { stepO = -1e-6; po = evaluate(current.Inner, current.Outer + stepO); }
            if (!double.IsFinite(pi.Cost) || !double.IsFinite(po.Cost)) break;
            var a = 0.0; var b = 0.0; var c = 0.0; var gi = 0.0; var go = 0.0;
            for (var i = 0; i < data.Length; i++)
            {
                var residual = current.Residuals[i];
                var robust = data[i].Weight * (Math.Abs(residual) <= delta ? 1 : delta / Math.Abs(residual));
                // The Jacobian includes the rotation and π-shifts that each evaluate call
                // re-estimates.
                var ji = (pi.Residuals[i] - residual) / stepI;
                var jo = (po.Residuals[i] - residual) / stepO;
                a += robust * ji * ji; b += robust * ji * jo; c += robust * jo * jo;
                gi -= robust * ji * residual; go -= robust * jo * residual;
            }
            // Damping scales only the diagonal of the 2×2 normal matrix. A near-singular system
            // stops refinement.
            a *= 1 + lambda; c *= 1 + lambda;
            var det = a * c - b * b;
            if (!double.IsFinite(det) || det <= 1e-20) break;
            var di = (gi * c - go * b) / det;
            var do_ = (go * a - gi * b) / det;
            if (Math.Max(Math.Abs(di), Math.Abs(do_)) < 1e-9) break;
            var trial = evaluate(current.Inner + di, current.Outer + do_);
            // Only steps that lower the cost are taken; success relaxes damping threefold and
            // failure raises it eightfold, stopping once it exceeds 1e12.
            if (trial.Cost < current.Cost)
            {
                var improvement = current.Cost - trial.Cost;
                current = trial;
                lambda = Math.Max(1e-10, lambda / 3);
                if (improvement < 1e-16 || Math.Max(Math.Abs(di), Math.Abs(do_)) < 1e-10) break;
            }
            else
            {
                lambda *= 8;
                if (lambda > 1e12) break;
            }
        }
        return current;
    }

    /// <summary>
    /// Maps any angle into (-π, π].
    /// </summary>
    private static double Normalize(double angle) => Math.Atan2(Math.Sin(angle), Math.Cos(angle));
    private static double Radius(CalibrationPoint point) => Math.Sqrt(point.X * point.X + point.Y * point.Y);
    /// <summary>
    /// Folds an angle into (-π/2, π/2], matching rotation defined modulo π.
    /// </summary>
    private static double HalfTurn(double angle) => 0.5 * Math.Atan2(Math.Sin(2 * angle), Math.Cos(2 * angle));
    /// <summary>
    /// Infinite cost marks a candidate as unusable, and Fit skips it.
    /// </summary>
    private static Solution Invalid(double inner, double outer) =>
        new(inner, outer, 0, double.PositiveInfinity, double.PositiveInfinity, []);
    /// <summary>
    /// Failure results carry no parameters, zero rotation, NaN RMS, no candidates and one warning.
    /// </summary>
    private static CalibrationFitResult Failed(string warning) =>
        new(false, null, 0, double.NaN, [], [warning]);
}
