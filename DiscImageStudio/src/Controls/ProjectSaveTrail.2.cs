/*
 * Draws a glowing comet that travels once around a rounded rectangle inset inside the control's
 * bounds, then disappears. Play starts a stopwatch and hooks CompositionTarget.Rendering. Each
 * frame, OnRendering stores the lap fraction as a snapshot and invalidates. OnRender eases that
 * fraction through a cubic bezier into a distance along a sampled path built by EnsurePath, and
 * DrawTrail paints fading halo and core segments behind the head, with a glow and dot at the head.
 * The path, pens and brushes are cached and rebuilt only when size, radius, color or thickness
 * change. ShowAt draws one still frame instead of playing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DiscImageStudio.Controls;

public sealed class ProjectSaveTrail : FrameworkElement
{
    /// <summary>
    /// One lap lasts this long; OnRendering divides elapsed milliseconds by it, so 575 ms gives
    /// progress 0.5.
    /// </summary>
    private const double LapDurationMs = 1150;
    /// <summary>
    /// The first 7% of the lap fades in and the last 18% fades out; see Fade for worked values.
    /// </summary>
    private const double FadeInFraction = 0.07;
    private const double FadeOutFraction = 0.18;
    private const int SegmentCount = 30;
    /// <summary>
    /// Sets both the spacing in pixels between path samples and the inset of the path from every
    /// edge of the control.
    /// </summary>
    private const double PathSampleStep = 1.5;
    /// <summary>
    /// Control points (0.55, 0) and (0.20, 1.0) of an easing curve whose ends are fixed at (0, 0)
    /// and (1, 1), giving a slow start and a soft landing.
    /// </summary>
    private const double EaseX1 = 0.55;
    private const double EaseY1 = 0;
    private const double EaseX2 = 0.20;
    private const double EaseY2 = 1.0;
    /// <summary>
    /// Steepest slope of the easing curve, computed once; TrailLengthAt divides by it so the trail
    /// reaches full length only at peak speed.
    /// </summary>
    private static readonly double PeakSpeed = ComputeMaximumSpeed();

    /// <summary>
    /// True while OnRendering is subscribed, so Play never adds the handler twice and Stop never
    /// removes it when it is absent.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set when Play is called before the control has a size; OnSizeChanged retries the call.
    /// </summary>
    private bool _playPending;
    /// <summary>
    /// OnRender draws only while a snapshot exists, and _snapshotProgress is the lap fraction it
    /// draws.
    /// </summary>
    private bool _hasSnapshot;
    private double _snapshotProgress;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Sampled points around the border, with the cumulative arc length to each point stored at the
    /// same index; the distances only grow, which PointAt's binary search relies on.
    /// </summary>
    private readonly List<Point> _path = [];
    private readonly List<double> _distances = [];
    private double _totalLength;
    /// <summary>
    /// Cache keys for the path. NaN makes the first radius comparison fail, so the path is always
    /// built on first use.
    /// </summary>
    private Size _builtSize;
    private double _builtRadius = double.NaN;
    private Pen[] _corePens = [];
    private Pen[] _haloPens = [];
    /// <summary>
    /// Cache keys for the pens. A NaN thickness never compares as close, which forces the first
    /// build.
    /// </summary>
    private Color _penCore;
    private double _penThickness = double.NaN;
    private RadialGradientBrush? _glowBrush;
    private SolidColorBrush? _headBrush;

    private static readonly Brush DefaultStroke = CreateDefaultStroke();

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(ProjectSaveTrail),
        new FrameworkPropertyMetadata(DefaultStroke,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(double), typeof(ProjectSaveTrail),
        new FrameworkPropertyMetadata(8.0,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CoreThicknessProperty = DependencyProperty.Register(
        nameof(CoreThickness), typeof(double), typeof(ProjectSaveTrail),
        new FrameworkPropertyMetadata(2.0,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public ProjectSaveTrail()
    {
        // Not hit-testable, so the overlay never takes clicks from the content beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;

        // A new size makes the cached path stale and may unblock a deferred Play.
        SizeChanged += (_, _) =>
        {
            OnSizeChanged();
        };

        // Detaches from the static Rendering event so frames stop arriving once the control leaves
        // the tree.
        Unloaded += (_, _) =>
        {
            Stop();
        };
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public double CoreThickness
    {
        get => (double)GetValue(CoreThicknessProperty);
        set => SetValue(CoreThicknessProperty, value);
    }

    public static readonly DependencyProperty TrailLengthProperty = DependencyProperty.Register(
        nameof(TrailLength), typeof(double), typeof(ProjectSaveTrail),
        new FrameworkPropertyMetadata(62.0,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public double TrailLength
    {
        get => (double)GetValue(TrailLengthProperty);
        set => SetValue(TrailLengthProperty, value);
    }

    /// <summary>
    /// Restarts the lap from zero. Calling it during a lap resets the clock without subscribing a
    /// second time.
    /// </summary>
    public void Play()
    {
        // With no size there is no path to follow, so the start waits for SizeChanged.
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
        {
            _playPending = true;
            return;
        }

        _playPending = false;
        _hasSnapshot = false;
        EnsurePath();
        _clock.Restart();

        if (!_rendering)
        {
            _rendering = true;
            CompositionTarget.Rendering += OnRendering;
        }

        InvalidateVisual();
    }

    public void Stop()
    {
        if (_rendering)
        {
            CompositionTarget.Rendering -= OnRendering;
            _rendering = false;
        }

        _clock.Stop();
    }

    /// <summary>
    /// Stops playback and shows a frozen frame at the given progress, clamped to 0 through 1.
    /// </summary>
    internal void ShowAt(double progress)
    {
        _playPending = false;
        Stop();
        _hasSnapshot = true;
        _snapshotProgress = Math.Clamp(progress, 0, 1);
        InvalidateVisual();
    }

    internal void ClearSnapshot()
    {
        _hasSnapshot = false;
        InvalidateVisual();
    }

    private void OnSizeChanged()
    {
        // Resetting to default makes EnsurePath's size check fail unless the new size is 0 by 0.
        _builtSize = default;

        if (_playPending)
        {
            Play();
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double progress = _clock.Elapsed.TotalMilliseconds / LapDurationMs;

        // After one full lap the per-frame handler is removed and the last snapshot is dropped.
        if (progress >= 1)
        {
            Stop();
            ClearSnapshot();
            return;
        }

        _snapshotProgress = progress;
        _hasSnapshot = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Draws nothing without a size, without a snapshot, or when the path is too short to follow,
    /// for example when a side is under about 3 px.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
        {
            return;
        }

        if (!_hasSnapshot)
        {
            return;
        }

        EnsurePath();

        if (_totalLength <= 0 || _path.Count < 2)
        {
            return;
        }

        DrawTrail(drawingContext, _snapshotProgress);
    }

    private void DrawTrail(DrawingContext drawingContext, double progress)
    {
        // Both the easing and the fade are taken from the same raw progress, so the fade timing is
        // linear while the motion is eased.
        double eased = EaseProgress(progress);
        double fade = Fade(progress);

        if (fade <= 0)
        {
            return;
        }

        // The head position is the eased fraction of the full perimeter. The tail is clamped at 0,
        // so early in the lap the trail is shorter than the computed length.
        double trailLength = TrailLengthAt(progress, TrailLength);
        double head = eased * _totalLength;
        double tail = Math.Max(0, head - trailLength);

        // Skips trails shorter than one pixel, such as the first frame when head and tail are both
        // 0.
        if (head - tail < 1)
        {
            return;
        }

        Color core = ResolveColor();
        double thickness = CoreThickness;
        EnsureBrushes(core, thickness);

        // The fade is applied once to every element drawn until the matching Pop below.
        drawingContext.PushOpacity(fade);

        // The wide halo is drawn first so the thin core lies on top of it.
        DrawTail(drawingContext, tail, head, _haloPens);
        DrawTail(drawingContext, tail, head, _corePens);

        Point point = PointAt(head);
        // The glow radius never drops below 7; a thickness of 2 gives 9.
        double glowRadius = Math.Max(7, thickness * 4.5);

        drawingContext.DrawEllipse(_glowBrush!, null, point, glowRadius, glowRadius);
        drawingContext.DrawEllipse(_headBrush!, null, point, thickness * 1.15, thickness * 1.15);
        drawingContext.Pop();
    }

    /// <summary>
    /// Splits the span from tail to head into one equal-length piece per pen. Index 0 sits at the
    /// tail with the faintest pen, and each piece is a straight chord between two interpolated path
    /// points.
    /// </summary>
    private void DrawTail(
        DrawingContext drawingContext,
        double tail,
        double head,
        Pen[] pens)
    {
        int count = pens.Length;

        for (int index = 0; index < count; index++)
        {
            double a = tail + ((head - tail) * index / count);
            double b = tail + ((head - tail) * (index + 1) / count);

            drawingContext.DrawLine(pens[index], PointAt(a), PointAt(b));
        }
    }

    private void EnsureBrushes(Color core, double thickness)
    {
        // Rebuilds only when the color or thickness changes; Stroke values that are not solid
        // color brushes all resolve to the same fallback color.
        if (_corePens.Length == SegmentCount &&
            _penCore == core &&
            Math.Abs(_penThickness - thickness) < 0.001)
        {
            return;
        }

        _penCore = core;
        _penThickness = thickness;

        int segments = SegmentCount;
        _corePens = new Pen[segments];
        _haloPens = new Pen[segments];

        for (int index = 0; index < segments; index++)
        {
            // Alpha grows with the square of position, so with 30 segments the tail piece gets
            // about 0.1% of full alpha and the head piece gets 100%.
            double linear = (index + 1.0) / segments;
            double alpha = linear * linear;

            _corePens[index] = CreatePen(
                Color.FromArgb((byte)Math.Round(core.A * alpha), core.R, core.G, core.B),
                thickness);

            // The halo is 3.2 times as wide and peaks at alpha 46, ignoring the stroke's own
            // alpha.
            _haloPens[index] = CreatePen(
                Color.FromArgb((byte)Math.Round(46 * alpha), core.R, core.G, core.B),
                thickness * 3.2);
        }

        // The gradient fills the ellipse's bounding box, fading from alpha 120 at the head's
        // center to 0 at the glow radius.
        RadialGradientBrush glow = new()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };

        glow.GradientStops.Add(new GradientStop(Color.FromArgb(120, core.R, core.G, core.B), 0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(42, core.R, core.G, core.B), 0.55));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, core.R, core.G, core.B), 1));
        glow.Freeze();

        _glowBrush = glow;

        // The head dot is always fully opaque, whatever the alpha of Stroke.
        SolidColorBrush head = new(Color.FromArgb(255, core.R, core.G, core.B));
        head.Freeze();
        _headBrush = head;
    }

    private static Pen CreatePen(Color color, double thickness)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();

        // Round caps let neighbouring segments overlap at their joints instead of showing gaps on
        // the bends.
        Pen pen = new(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Takes the lower of the two ramps: progress 0.035 gives 0.5 from the fade-in, and progress
    /// 0.91 gives 0.09 / 0.18 = 0.5 from the fade-out.
    /// </summary>
    private static double Fade(double progress)
    {
        double fadeIn = Math.Clamp(progress / FadeInFraction, 0, 1);
        double fadeOut = Math.Clamp((1 - progress) / FadeOutFraction, 0, 1);
        return Math.Min(fadeIn, fadeOut);
    }

    /// <summary>
    /// Estimates the slope at 101 evenly spaced points using a window 0.01 wide on each side; at
    /// the ends the window is clipped, but the difference is still divided by 0.02.
    /// </summary>
    private static double ComputeMaximumSpeed()
    {
        const int samples = 100;
        double maximum = 0;

        for (int index = 0; index <= samples; index++)
        {
            double x = (double)index / samples;
            double from = Math.Max(0, x - 0.01);
            double to = Math.Min(1, x + 0.01);
            double speed = (CubicBezier(to) - CubicBezier(from)) / 0.02;
            maximum = Math.Max(maximum, speed);
        }

        return maximum;
    }

    private void EnsurePath()
    {
        // The radius is capped at half the smaller side. It is capped again below against the
        // inset rectangle.
        double radius = Math.Clamp(CornerRadius, 0, Math.Min(RenderSize.Width, RenderSize.Height) / 2);

        if (_builtSize == RenderSize &&
            Math.Abs(_builtRadius - radius) < 0.01 &&
            _path.Count > 0)
        {
            return;
        }

        _builtSize = RenderSize;
        _builtRadius = radius;

        _path.Clear();
        _distances.Clear();

        double step = PathSampleStep;
        double left = step;
        double top = step;
        double right = RenderSize.Width - step;
        double bottom = RenderSize.Height - step;

        // Leaves an empty path with length 0 when the control is smaller than twice the sample
        // step in either direction.
        if (right <= left || bottom <= top)
        {
            _totalLength = 0;
            return;
        }

        double inset = Math.Min(radius, Math.Min(right - left, bottom - top) / 2);

        // Traces clockwise on screen, since y grows downward. It starts on the top edge after the
        // top-left corner, and each arc runs from -90 (up) through 0 (right).
        AddLine(new Point(left + inset, top), new Point(right - inset, top));
        AddArc(new Point(right - inset, top + inset), inset, -90, 0);

        AddLine(new Point(right, top + inset), new Point(right, bottom - inset));
        AddArc(new Point(right - inset, bottom - inset), inset, 0, 90);

        AddLine(new Point(right - inset, bottom), new Point(left + inset, bottom));
        AddArc(new Point(left + inset, bottom - inset), inset, 90, 180);

        AddLine(new Point(left, bottom - inset), new Point(left, top + inset));
        AddArc(new Point(left + inset, top + inset), inset, 180, 270);

        // Repeats the first point so the lap ends exactly where it began.
        if (_path.Count > 0)
        {
            AddPoint(_path[0]);
        }

        _distances.Clear();
        double distance = 0;
        _distances.Add(0);

        // Accumulates the segment lengths; the final sum is the perimeter used to map eased
        // progress to a head distance.
        for (int index = 1; index < _path.Count; index++)
        {
            distance += (PointAtRaw(index) - PointAtRaw(index - 1)).Length;
            _distances.Add(distance);
        }

        _totalLength = distance;
    }

    /// <summary>
    /// Only the very first line adds its start point. Later lines and arcs skip their start because
    /// the previous piece already ends there.
    /// </summary>
    private void AddLine(Point from, Point to)
    {
        if (_path.Count == 0)
        {
            AddPoint(from);
        }

        double length = (to - from).Length;
        int steps = Math.Max(1, (int)Math.Ceiling(length / PathSampleStep));

        for (int step = 1; step <= steps; step++)
        {
            AddPoint(new Point(
                from.X + ((to.X - from.X) * step / steps),
                from.Y + ((to.Y - from.Y) * step / steps)));
        }
    }

    private void AddArc(Point center, double radius, double startDegrees, double endDegrees)
    {
        // A radius of 0 adds no points, so the straight edges meet at sharp corners.
        if (radius <= 0)
        {
            return;
        }

        double deltaDegrees = endDegrees - startDegrees;
        double arcLength = Math.Abs(deltaDegrees) * Math.PI / 180.0 * radius;
        // A 90 degree arc of radius 8 is about 12.57 px long, giving 9 steps.
        int steps = Math.Max(1, (int)Math.Ceiling(arcLength / PathSampleStep));

        for (int step = 1; step <= steps; step++)
        {
            double degrees = startDegrees + (deltaDegrees * step / steps);
            double radians = degrees * Math.PI / 180.0;
            AddPoint(new Point(
                center.X + (radius * Math.Cos(radians)),
                center.Y + (radius * Math.Sin(radians))));
        }
    }

    private void AddPoint(Point point)
    {
        // Drops points within 0.01 px of the previous one, so no segment has zero length.
        if (_path.Count > 0 && (_path[^1] - point).Length < 0.01)
        {
            return;
        }

        _path.Add(point);
    }

    /// <summary>
    /// Maps a distance to a point by binary search over the cumulative distances, then interpolates
    /// linearly. With distances [0, 1.5, 3] and distance 2, the search returns ~2, giving index 2
    /// and fraction (2 - 1.5) / 1.5 = 1/3.
    /// </summary>
    private Point PointAt(double distance)
    {
        if (_distances.Count == 0)
        {
            return default;
        }

        if (distance <= 0)
        {
            return _path[0];
        }

        if (distance >= _totalLength)
        {
            return _path[^1];
        }

        int index = _distances.BinarySearch(distance);

        if (index < 0)
        {
            // The complement of a negative result is the index of the first larger entry, so the
            // point lies between index - 1 and index.
            index = ~index;
        }

        if (index <= 0)
        {
            return _path[0];
        }

        if (index >= _distances.Count)
        {
            return _path[^1];
        }

        double from = _distances[index - 1];
        double to = _distances[index];
        double span = to - from;
        double fraction = span <= 0 ? 0 : (distance - from) / span;

        Point a = _path[index - 1];
        Point b = _path[index];

        return new Point(
            a.X + ((b.X - a.X) * fraction),
            a.Y + ((b.Y - a.Y) * fraction));
    }

    private Point PointAtRaw(int index)
    {
        return _path[index];
    }

    /// <summary>
    /// Only a solid color brush supplies a color; any other brush, or null, falls back to the
    /// default green.
    /// </summary>
    private Color ResolveColor()
    {
        if (Stroke is SolidColorBrush brush)
        {
            return brush.Color;
        }

        return Color.FromRgb(23, 201, 100);
    }

    private static Brush CreateDefaultStroke()
    {
        SolidColorBrush brush = new(Color.FromRgb(23, 201, 100));
        brush.Freeze();
        return brush;
    }

    internal static double EaseProgress(double progress)
    {
        return CubicBezier(Math.Clamp(progress, 0, 1));
    }

    /// <summary>
    /// Length of the trail at a given point in the flight. The trail tracks the cubic
    /// bezier's velocity, scaled between 35% and 100% of the configured length, so it
    /// looks short and calm as it leaves the start, reaches full length around the middle
    /// of the edge and shrinks again as it settles into the corner.
    /// </summary>
    internal static double TrailLengthAt(double progress, double baseTrailLength)
    {
        // With the default length of 62, a stationary moment gives 0.35 × 62 = 21.7 and peak speed
        // gives the full 62.
        double clamped = Math.Clamp(progress, 0, 1);
        double from = Math.Max(0, clamped - 0.01);
        double to = Math.Min(1, clamped + 0.01);
        double nominal = (CubicBezier(to) - CubicBezier(from)) / 0.02;
        double intensity = Math.Clamp(Math.Max(0, nominal) / PeakSpeed, 0, 1);

        return baseTrailLength * (0.35 + 0.65 * intensity);
    }

    /// <summary>
    /// Solves the curve's x(t) = x for t by bisection, starting the guess at t = x and halving for
    /// at most 18 rounds, then returns y at that t.
    /// </summary>
    private static double CubicBezier(double x)
    {
        double low = 0;
        double high = 1;
        double time = x;

        for (int step = 0; step < 18; step++)
        {
            double value = Bezier(time, EaseX1, EaseX2) - x;

            if (Math.Abs(value) < 0.000001)
            {
                break;
            }

            if (value < 0)
            {
                low = time;
            }
            else
            {
                high = time;
            }

            time = (low + high) / 2;
        }

        return Bezier(time, EaseY1, EaseY2);
    }

    /// <summary>
    /// One coordinate of a cubic bezier whose end values are 0 and 1, in Bernstein form; the start
    /// term drops out because it is multiplied by 0.
    /// </summary>
    private static double Bezier(double t, double control1, double control2)
    {
        double inverse = 1 - t;

        return (3 * inverse * inverse * t * control1) +
               (3 * inverse * t * t * control2) +
               (t * t * t);
    }
}
