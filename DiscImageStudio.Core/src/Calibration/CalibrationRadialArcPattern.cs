/*
 * Defines three thin arcs placed at fixed fractions across the band between an inner and outer
 * radius, and turns them into pixels. Create builds the arc geometry once for a pattern version,
 * and Sample tests each point against that list, giving black or white.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationRadialArc(
    int Index,
    double RadiusMm,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double HalfAngleRadians
);

public static class CalibrationRadialArcPattern
{
    public const double RadialThicknessMm = 0.2;
    public const double TangentialLengthMm = 16.0;
    public const double AngularSpanDegrees = 40.0;
    public static IReadOnlyList<double> RadialThicknessesMm { get; } =
        Array.AsReadOnly([0.32, 0.30, 0.28]);
    public static IReadOnlyList<double> Stations { get; } = Array.AsReadOnly([0.12, 0.50, 0.88]);

    public static bool Supports(CalibrationParameters parameters) =>
        CalibrationClockRulerPattern.Supports(parameters);

    internal static IReadOnlyList<CalibrationRadialArc> Create(int version, double inner, double outer)
    {
        if (version is not 9 and not 10)
            throw new ArgumentOutOfRangeException(nameof(version));
        return Array.AsReadOnly(Stations.Select((fraction, index) =>
        {
            // Each station fraction interpolates across the band; with inner 20 and outer 60,
            // station 0.50 gives radius 40.
            double radius = inner + (outer - inner) * fraction;
            double width = version == 9 ? RadialThicknessMm : RadialThicknessesMm[index];
            // Version 9 keeps the tangential length at 16 mm, so at radius 40 the half-angle is
            // 16/80 = 0.2 rad; version 10 uses a fixed 20-degree half-angle.
            double halfAngle = version == 9
                ? TangentialLengthMm / (2.0 * radius)
                : Math.PI * AngularSpanDegrees / 360.0;
            return new CalibrationRadialArc(
                index, radius, radius - width / 2.0, radius + width / 2.0, halfAngle);
        }).ToArray());
    }

    internal static byte Sample(IReadOnlyList<CalibrationRadialArc> arcs, double x, double radiusSquared)
    {
        // Points with x at or below zero stay white, so arcs only appear on the positive-x side.
        if (x <= 0) return 255;
        foreach (CalibrationRadialArc arc in arcs)
        {
            // Black when the radius falls inside the arc's band and the angle from the +x axis is
            // within the half-angle.
            if (radiusSquared >= arc.InnerRadiusMm * arc.InnerRadiusMm &&
                radiusSquared <= arc.OuterRadiusMm * arc.OuterRadiusMm &&
                x >= Math.Sqrt(radiusSquared) * Math.Cos(arc.HalfAngleRadians))
                return 0;
        }
        return 255;
    }
}
