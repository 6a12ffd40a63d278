using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiscImageStudio.Controls;

/// <summary>
/// A comet that races around the inside edge of a rounded rectangle while a project save
/// is in progress - one lap per 1.15 seconds.
///
/// Drawing is client-side: a render loop on <see cref="CompositionTarget.Rendering"/> repaints
/// the trail from a cached arc-length path. <see cref="Play"/> starts the loop and <see cref="Stop"/>
/// stops it; the caller owns the lifetime. Progress follows a cubic-bezier ease, so the head
/// speeds up mid-lap and slows toward the end of each lap.
/// </summary>
public sealed class ProjectSaveTrail : FrameworkElement
{
	// Lap time and the comet's per-lap opacity envelope: the fade-in covers the start of a
	// one-shot lap, the fade-out its final stretch.
	private const double LapDurationMs = 1150;
	private const double FadeInFraction = 0.07;
	private const double FadeOutFraction = 0.18;
	private const int SegmentCount = 30;
	private const double PathSampleStep = 1.5;
	private const double EaseX1 = 0.55;
	private const double EaseY1 = 0.00;
	private const double EaseX2 = 0.20;
	private const double EaseY2 = 1.00;

	private bool _rendering;
	private bool _playPending;
	private bool _loop;
	/// <summary>Whether a comet state is set for <see cref="OnRender"/> to paint.</summary>
	private bool _hasSnapshot;
	private double _snapshotProgress;
	private double _totalLength;
	private Size _builtSize;
	private Pen[] _corePens = [];
	private Pen[] _haloPens = [];
	private Color _penCore;
	private RadialGradientBrush? _glowBrush;
	private SolidColorBrush? _headBrush;
	private readonly Stopwatch _clock = new();
	private readonly List<Point> _path = [];
	private readonly List<double> _distances = [];
	private double _builtRadius = double.NaN;
	private double _penThickness = double.NaN;

	private static readonly double PeakSpeed = ComputeMaximumSpeed();

	private static readonly Brush DefaultStroke = CreateDefaultStroke();

	public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
		nameof(Stroke),
		typeof(Brush),
		typeof(ProjectSaveTrail),
		new FrameworkPropertyMetadata(DefaultStroke, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
		nameof(CornerRadius),
		typeof(double),
		typeof(ProjectSaveTrail),
		new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty CoreThicknessProperty = DependencyProperty.Register(
		nameof(CoreThickness),
		typeof(double),
		typeof(ProjectSaveTrail),
		new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty TrailLengthProperty = DependencyProperty.Register(
		nameof(TrailLength),
		typeof(double),
		typeof(ProjectSaveTrail),
		new FrameworkPropertyMetadata(62.0, FrameworkPropertyMetadataOptions.AffectsRender));

	public ProjectSaveTrail()
	{
		// Not hit-testable, so the overlay never takes mouse input from whatever it sits on.
		IsHitTestVisible = false;
		SnapsToDevicePixels = true;
		SizeChanged += (_, _) => OnSizeChanged();
		// CompositionTarget.Rendering is a static event, so the handler has to come off here or
		// the loop keeps firing after the element leaves the tree.
		Unloaded += (_, _) => Stop();
	}

	/// <summary>Stroke used for the comet's trail. Defaults to a green (#17C964).</summary>
	public Brush Stroke
	{
		get => (Brush)GetValue(StrokeProperty);
		set => SetValue(StrokeProperty, value);
	}

	/// <summary>Radius of the rounded rectangle the comet orbits, in device-independent pixels.</summary>
	public double CornerRadius
	{
		get => (double)GetValue(CornerRadiusProperty);
		set => SetValue(CornerRadiusProperty, value);
	}

	/// <summary>Stroke thickness of the comet's body, in device-independent pixels.</summary>
	public double CoreThickness
	{
		get => (double)GetValue(CoreThicknessProperty);
		set => SetValue(CoreThicknessProperty, value);
	}

	/// <summary>Length of the visible comet tail (arc-length pixels) at peak speed. Slower parts of the lap shorten the tail; see <see cref="TrailLengthAt"/>.</summary>
	public double TrailLength
	{
		get => (double)GetValue(TrailLengthProperty);
		set => SetValue(TrailLengthProperty, value);
	}

	/// <summary>Starts (or restarts) the lap animation.</summary>
	/// <param name="loop">When <see langword="true"/>, the comet keeps going around until <see cref="StopLoop"/> or <see cref="Stop"/>.</param>
	public void Play(bool loop = false)
	{
		// Not yet laid out: the path could not be built, and the clock must not burn the lap
		// before any pixel is drawn. Arm for the first layout instead.
		if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
		{
			_loop = loop;
			_playPending = true;
			return;
		}

		_playPending = false;
		_loop = loop;
		// Drops any frozen ShowAt frame so it is not painted again before the first tick sets
		// fresh progress.
		_hasSnapshot = false;
		EnsurePath();
		_clock.Restart();
		// Guards against a second subscription when Play restarts a lap that is already running.
		if (!_rendering)
		{
			_rendering = true;
			CompositionTarget.Rendering += OnRendering;
		}

		InvalidateVisual();
	}

	/// <summary>Stops looping; the lap in progress runs to its end.</summary>
	public void StopLoop() => _loop = false;

	public void Stop()
	{
		// A Play still waiting for the first layout is called off too.
		_playPending = false;
		_loop = false;
		if (_rendering)
		{
			CompositionTarget.Rendering -= OnRendering;
			_rendering = false;
		}

		_clock.Stop();
	}

	/// <summary>
	/// Paints the comet frozen at <paramref name="progress"/> (0..1, the same arc-length walk the
	/// loop uses) and holds it there.
	/// </summary>
	internal void ShowAt(double progress)
	{
		_playPending = false;
		// Detaches the loop first so a later tick cannot overwrite the frozen progress.
		Stop();
		_hasSnapshot = true;
		_snapshotProgress = Math.Clamp(progress, 0, 1);
		InvalidateVisual();
	}

	/// <summary>Drops any painted snapshot.</summary>
	internal void ClearSnapshot()
	{
		_hasSnapshot = false;
		InvalidateVisual();
	}

	private void OnSizeChanged()
	{
		// The arc-length table is sized to RenderSize; clearing _builtSize makes EnsurePath
		// rebuild it on the next pass.
		_builtSize = default;
		// A Play made before layout runs here once a size exists, with the loop flag it was given.
		if (_playPending)
		{
			// First real layout: start the deferred lap against a valid path.
			Play(_loop);
		}
	}

	// Runs once per render frame while attached; advances the lap and repaints.
	private void OnRendering(object? sender, EventArgs e)
	{
		var progress = _clock.Elapsed.TotalMilliseconds / LapDurationMs;
		// Progress is linear clock time over the lap, so 575 ms in gives 0.5 before easing.
		if (progress >= 1)
		{
			if (!_loop)
			{
				// The finished lap leaves no comet behind: the last frame's faint tail is dropped.
				Stop();
				ClearSnapshot();
				return;
			}

			// Looping: wrap the clock and keep painting.
			_clock.Restart();
			progress = 0;
		}

		// Current state for OnRender.
		_snapshotProgress = progress;
		_hasSnapshot = true;

		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);

		// Not laid out: there is no path to walk.
		if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
		{
			return;
		}

		// Nothing to paint until the loop or ShowAt sets a comet state.
		if (!_hasSnapshot)
		{
			return;
		}

		EnsurePath();

		// An element no larger than twice the inset (3 px a side) yields no path, so there is
		// nothing to draw.
		if (_totalLength <= 0 || _path.Count < 2)
		{
			return;
		}

		DrawTrail(drawingContext, _snapshotProgress);
	}

	/// <summary>
	/// The trail as arc-length ranges along the perimeter, oldest first: the comet's
	/// tail from tail to head, with a loop-wrap split into two ranges (tail to the
	/// perimeter end, then the start around to the head).
	/// </summary>
	internal static (double Start, double End)[] TrailSegments(
		double progress,
		double totalLength,
		double baseTrailLength,
		bool loop)
	{
		var head = EaseProgress(progress) * totalLength;
		var tail = head - TrailLengthAt(progress, baseTrailLength);
		if (loop && tail < 0 && totalLength > 0)
		{
			// Example: perimeter 400, head 20, tail length 62 gives tail -42, drawn as (358, 400)
			// and then (0, 20).
			return [(tail + totalLength, totalLength), (0, head)];
		}

		// A one-shot lap does not wrap; early in the lap the tail is cut off at the start of the
		// perimeter instead.
		return [(Math.Max(0, tail), head)];
	}

	private void DrawTrail(DrawingContext drawingContext, double progress)
	{
		// A looping comet rides through the wrap at full brightness; the explicit one-shot
		// fades in over its ramp and out over its tail.
		var opacity = _loop ? 1.0 : Fade(progress);
		// Fade is 0 at progress 0 and 1, so a one-shot draws nothing at its ends.
		if (opacity <= 0)
		{
			return;
		}

		var segments = TrailSegments(progress, _totalLength, TrailLength, _loop);
		var length = 0.0;
		foreach (var (start, end) in segments)
		{
			length += end - start;
		}

		// A trail shorter than 1 DIP is not drawn.
		if (length < 1)
		{
			return;
		}

		var core = ResolveColor();
		var thickness = CoreThickness;
		EnsureBrushes(core, thickness);

		// One opacity layer covers halo, tail and head together. The Pop below must stay paired
		// with it.
		drawingContext.PushOpacity(opacity);

		// The halo is drawn first so the core is painted over it.
		DrawTail(drawingContext, segments, length, _haloPens);
		DrawTail(drawingContext, segments, length, _corePens);

		var point = PointAt(segments[^1].End);
		var glowRadius = Math.Max(7, thickness * 4.5);

		drawingContext.DrawEllipse(_glowBrush!, null, point, glowRadius, glowRadius);
		drawingContext.DrawEllipse(_headBrush!, null, point, thickness * 1.15, thickness * 1.15);
		drawingContext.Pop();
	}

	/// <summary>
	/// Splits the trail into equal pieces, one per pen, with pen 0 at the tail. The pieces run over
	/// the ranges in order, so a trail wrapped across the seam keeps one continuous ramp.
	/// </summary>
	private void DrawTail(
		DrawingContext drawingContext,
		(double Start, double End)[] segments,
		double length,
		Pen[] pens)
	{
		int count = pens.Length;

		for (int index = 0; index < count; index++)
		{
			// For example, a 60 DIP trail and 30 pens give 2 DIP pieces.
			double a = DistanceAlong(segments, length * index / count);
			double b = DistanceAlong(segments, length * (index + 1) / count);

			drawingContext.DrawLine(pens[index], PointAt(a), PointAt(b));
		}
	}

	/// <summary>The perimeter position <paramref name="offset"/> along the trail from its tail.</summary>
	private static double DistanceAlong((double Start, double End)[] segments, double offset)
	{
		foreach (var (start, end) in segments)
		{
			if (offset <= end - start)
			{
				return start + offset;
			}

			offset -= end - start;
		}

		return segments[^1].End;
	}

	private void EnsureBrushes(Color core, double thickness)
	{
		// Pens are rebuilt only when the color or thickness changes. Thickness is compared with a
		// tolerance to absorb floating-point noise.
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
			double linear = (index + 1.0) / segments;
			// Quadratic ramp from tail to head, so the tail fades out fast. Piece 1 of 30 gets
			// (1/30)² ≈ 0.001 of the alpha, piece 15 gets 0.25 and piece 30 gets 1.
			double alpha = linear * linear;

			_corePens[index] = CreatePen(
				Color.FromArgb((byte)Math.Round(core.A * alpha), core.R, core.G, core.B),
				thickness);

			// The halo is 3.2 times wider than the core. Its alpha peaks at 46 of 255, independent
			// of the stroke's own alpha.
			_haloPens[index] = CreatePen(
				Color.FromArgb((byte)Math.Round(46 * alpha), core.R, core.G, core.B),
				thickness * 3.2);
		}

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
		// Frozen brushes and pens are cached across frames without change tracking.
		glow.Freeze();

		_glowBrush = glow;

		SolidColorBrush head = new(Color.FromArgb(255, core.R, core.G, core.B));
		head.Freeze();
		_headBrush = head;
	}

	private static Pen CreatePen(Color color, double thickness)
	{
		SolidColorBrush brush = new(color);
		brush.Freeze();

		Pen pen = new(brush, thickness)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
		};

		pen.Freeze();
		return pen;
	}

	/// <summary>
	/// Per-lap opacity envelope: ramps on at the start, holds, ramps off at the end.
	/// </summary>
	private static double Fade(double progress)
	{
		// Example: at progress 0.035 the fade-in is 0.5. At 0.91 the fade-out is 0.09 / 0.18 =
		// 0.5.
		var fadeIn = Math.Clamp(progress / FadeInFraction, 0, 1);
		var fadeOut = Math.Clamp((1.0 - progress) / FadeOutFraction, 0, 1);
		return Math.Min(fadeIn, fadeOut);
	}

	/// <summary>Highest speed of the eased lap, sampled at 101 points, used to turn eased speed into a relative 0..1 measure.</summary>
	private static double ComputeMaximumSpeed()
	{
		double maximum = 0;
		for (var i = 0; i <= 100; i++)
		{
			var u = i / 100d;
			// Central difference over ±0.01, with the sample points clamped to [0, 1].
			var speed = (CubicBezier(Math.Min(1, u + 0.01)) - CubicBezier(Math.Max(0, u - 0.01))) / 0.02;
			maximum = Math.Max(maximum, speed);
		}

		return maximum;
	}

	private void EnsurePath()
	{
		// First clamp: the radius can be at most half the smaller side. For example, 100×40 with
		// CornerRadius 30 gives 20.
		var radius = Math.Clamp(CornerRadius, 0, Math.Min(RenderSize.Width, RenderSize.Height) / 2d);
		if (_builtSize == RenderSize && Math.Abs(_builtRadius - radius) < 0.01 && _path.Count > 0)
		{
			return;
		}

		_builtSize = RenderSize;
		_builtRadius = radius;
		_path.Clear();
		_distances.Clear();

		// Pulled in by the sample step so the round caps stay inside the element.
		var inset = PathSampleStep;
		var left = inset;
		var top = inset;
		var right = RenderSize.Width - inset;
		var bottom = RenderSize.Height - inset;
		if (right <= left || bottom <= top)
		{
			_totalLength = 0;
			return;
		}

		// Clamped again after the inset shrinks each side by 3 px. In the 100×40 example, 97×37
		// brings the radius to 18.5.
		var cornerRadius = Math.Min(radius, Math.Min(right - left, bottom - top) / 2d);

		// One lap, clockwise from the start of the top edge. Lines and corner arcs are both
		// subdivided at the sample step.
		AddLine(new Point(left + cornerRadius, top), new Point(right - cornerRadius, top));
		AddArc(new Point(right - cornerRadius, top + cornerRadius), cornerRadius, -90, 0);
		AddLine(new Point(right, top + cornerRadius), new Point(right, bottom - cornerRadius));
		AddArc(new Point(right - cornerRadius, bottom - cornerRadius), cornerRadius, 0, 90);
		AddLine(new Point(right - cornerRadius, bottom), new Point(left + cornerRadius, bottom));
		AddArc(new Point(left + cornerRadius, bottom - cornerRadius), cornerRadius, 90, 180);
		AddLine(new Point(left, bottom - cornerRadius), new Point(left, top + cornerRadius));
		AddArc(new Point(left + cornerRadius, top + cornerRadius), cornerRadius, 180, 270);

		// The seam between the last point and the first, so the perimeter closes when the
		// lap wraps.
		if (_path.Count > 0)
		{
			// With a zero radius the last line already ends on the first point, and AddPoint drops
			// the duplicate.
			AddPoint(_path[0]);
		}

		_distances.Clear();
		double distance = 0;
		_distances.Add(0);
		for (var i = 1; i < _path.Count; i++)
		{
			// AddPoint never stores two points closer than 0.01 px. This keeps the distances
			// strictly increasing, which the BinarySearch in PointAt relies on.
			distance += (PointAtRaw(i) - PointAtRaw(i - 1)).Length;
			_distances.Add(distance);
		}

		_totalLength = distance;
	}

	private void AddLine(Point from, Point to)
	{
		// Only the first segment seeds its start. Every later segment begins where the previous
		// one ended.
		if (_path.Count == 0)
		{
			AddPoint(from);
		}

		var length = (to - from).Length;
		// Example: a 100 px edge gives ceil(100 / 1.5) = 67 steps of about 1.49 px. A zero-length
		// line still yields one step, which AddPoint discards.
		var steps = Math.Max(1, (int)Math.Ceiling(length / PathSampleStep));
		for (var i = 1; i <= steps; i++)
		{
			AddPoint(new Point(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps));
		}
	}

	private void AddArc(Point center, double radius, double startDegrees, double endDegrees)
	{
		if (radius <= 0)
		{
			return;
		}

		var sweep = endDegrees - startDegrees;
		// Example: a quarter arc of radius 8 is about 12.57 px long, so it gets 9 steps.
		var arcLength = Math.Abs(sweep) * Math.PI / 180 * radius;
		var steps = Math.Max(1, (int)Math.Ceiling(arcLength / PathSampleStep));
		for (var i = 1; i <= steps; i++)
		{
			var angle = (startDegrees + sweep * i / steps) * Math.PI / 180;
			AddPoint(new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
		}
	}

	// Drops points that land on top of the previous one, so a radius-less line or a
	// straight-corner border produces no zero-length segments.
	private void AddPoint(Point point)
	{
		if (_path.Count > 0 && (_path[^1] - point).Length < 0.01)
		{
			return;
		}

		_path.Add(point);
	}

	private Point PointAt(double distance)
	{
		if (_distances.Count == 0)
		{
			return default;
		}

		// Clamp to the ends of the perimeter.
		if (distance <= 0)
		{
			return _path[0];
		}

		if (distance >= _totalLength)
		{
			return _path[^1];
		}

		var index = _distances.BinarySearch(distance);
		if (index < 0)
		{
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

		var before = _distances[index - 1];
		var segment = _distances[index] - before;
		// Guards the division. The earlier clamps make index land between two stored vertices.
		var t = segment <= 0 ? 0 : (distance - before) / segment;
		var a = _path[index - 1];
		var b = _path[index];
		return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
	}

	private Point PointAtRaw(int index) => _path[index];

	private Color ResolveColor()
	{
		// The pen uses a single colour, so any brush that is not a SolidColorBrush falls back to
		// the default green.
		if (Stroke is SolidColorBrush brush)
		{
			return brush.Color;
		}

		return Color.FromRgb(0x17, 0xC9, 0x64);
	}

	private static Brush CreateDefaultStroke()
	{
		var brush = new SolidColorBrush(Color.FromRgb(0x17, 0xC9, 0x64));
		brush.Freeze();
		return brush;
	}

	/// <summary>Eased progress for a linear clock position.</summary>
	internal static double EaseProgress(double progress) => CubicBezier(Math.Clamp(progress, 0, 1));

	/// <summary>
	/// The visible tail length at a lap position: <paramref name="baseTrailLength"/> at peak
	/// eased speed, proportionally shorter (down to 35%) where the eased lap moves slowly.
	/// </summary>
	internal static double TrailLengthAt(double progress, double baseTrailLength)
	{
		var u = Math.Clamp(progress, 0, 1);
		var speed = Math.Max(0, (CubicBezier(Math.Min(1, u + 0.01)) - CubicBezier(Math.Max(0, u - 0.01))) / 0.02);
		var relative = Math.Clamp(speed / PeakSpeed, 0, 1);
		// Example: with the default 62 px the tail is 62 at peak speed and 21.7 where the lap is
		// at rest.
		return baseTrailLength * (0.35 + (0.65 * relative));
	}

	/// <summary>The <c>cubic-bezier(0.55, 0, 0.2, 1)</c> curve that drives the progress clock: solves X for the curve parameter by bisection (up to 18 iterations) and returns Y.</summary>
	private static double CubicBezier(double x)
	{
		// X is monotone on [0, 1] for these control points, so bisection finds the parameter.
		var low = 0.0;
		var high = 1.0;
		var t = x;
		// The first guess is x itself, then the bracket halves each pass. After 18 halvings the
		// bracket is about 3.8e-6 wide.
		for (var i = 0; i < 18; i++)
		{
			var current = Bezier(t, EaseX1, EaseX2) - x;
			if (Math.Abs(current) < 1e-6)
			{
				break;
			}

			if (current < 0)
			{
				low = t;
			}
			else
			{
				high = t;
			}

			t = (low + high) / 2;
		}

		return Bezier(t, EaseY1, EaseY2);
	}

	private static double Bezier(double t, double control1, double control2)
	{
		var p = 1 - t;
		// This is the cubic Bézier with end points fixed at 0 and 1, so only the two inner
		// controls vary.
		return (3 * p * p * t * control1) + (3 * p * t * t * control2) + (t * t * t);
	}
}
