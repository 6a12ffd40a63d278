/*
 * Records for calibration ring arcs and ring radius edits, with localized labels that split ring
 * indexes into an inner group (below 3) and an outer group.
 */
namespace DiscImageStudio.Controls;

using System;
using System.Collections.Generic;
using DiscImageStudio.Core.Calibration;
using DiscImageStudio.Localization;

public sealed record CalibrationRingArc(int RingIndex, double RadiusMm, bool IsConfirmed, IReadOnlyList<CalibrationPoint>? Points = null)
{
    /// <summary>
    /// Index 4 gives the outer label numbered 2 (4 % 3 + 1); indexes from 6 up keep cycling through
    /// 1 to 3.
    /// </summary>
    public static string WideEdgeLabel(int id) => L.Format(id < 3 ? "BandEdges.InnerLabel" : "BandEdges.OuterLabel", id % 3 + 1);

    public string ShortEdgeLabel => L.Format(RingIndex < 3 ? "BandEdges.InnerBadge" : "BandEdges.OuterBadge", RingIndex % 3 + 1);
}

public sealed record CalibrationRingEdit(int RingIndex, double? RadiusMm);
