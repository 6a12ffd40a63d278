/*
 * Drives a templated card button's hover and loading effects through named template parts that
 * OnApplyTemplate looks up. Each effect checks its part for null, so a template without a part
 * simply skips that effect. Entering with the mouse starts the slide animations, the marquee and a
 * per-frame handler that turns the disc by the real time between frames; leaving undoes all three.
 * Changes to IsLoading, Loaded and OnApplyTemplate all go through ApplyLoadingState, which waits
 * on a DispatcherTimer before playing the trail in loop mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DiscImageStudio.Controls;

/// <summary>
/// A recent-project card button. On hover the card and its disc face shift sideways
/// (<see cref="Motion.Slow"/>, eased by <see cref="Motion.EaseOut"/>), the disc spins at
/// 24 deg/s, and a location line longer than its viewport scrolls once via <see cref="Marquee"/>.
/// While <see cref="IsLoading"/> is set, a looping <see cref="ProjectSaveTrail"/> comet runs
/// after a short delay.
/// </summary>
public class RecentProjectCard : Button
{
	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
		nameof(Title),
		typeof(string),
		typeof(RecentProjectCard),
		new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty FamilyLabelProperty = DependencyProperty.Register(
		nameof(FamilyLabel),
		typeof(string),
		typeof(RecentProjectCard),
		new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty LocationTextProperty = DependencyProperty.Register(
		nameof(LocationText),
		typeof(string),
		typeof(RecentProjectCard),
		new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty ThumbnailSourceProperty = DependencyProperty.Register(
		nameof(ThumbnailSource),
		typeof(ImageSource),
		typeof(RecentProjectCard),
		new PropertyMetadata(null));

	/// <summary>
	/// Before the template is applied _loadTrail is null and this callback does nothing;
	/// OnApplyTemplate calls ApplyLoadingState again once the parts exist.
	/// </summary>
	public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
		nameof(IsLoading),
		typeof(bool),
		typeof(RecentProjectCard),
		new PropertyMetadata(false, (sender, _) => ((RecentProjectCard)sender).ApplyLoadingState()));

	private const string CardTranslatePartName = "PART_CardTranslate";
	private const string DiscTranslatePartName = "PART_DiscTranslate";
	private const string DiscRotatePartName = "PART_DiscRotate";
	private const string LocationViewportPartName = "PART_LocationViewport";
	private const string LocationTextPartName = "PART_LocationText";
	private const string LocationTranslatePartName = "PART_LocationTranslate";
	private const string LoadTrailPartName = "PART_LoadTrail";
	private const double CardShiftPixels = -6d;
	private const double DiscShiftPixels = 10d;
	private const double SpinDegreesPerSecond = 24d;
	/// <summary>
	/// A frame gap longer than this, for example after a stall, adds no rotation, so the disc never
	/// jumps forward.
	/// </summary>
	private const double MaxSpinStepSeconds = 0.5;
	private static readonly TimeSpan LoadTrailDelay = TimeSpan.FromMilliseconds(120);

	private TranslateTransform? _cardTranslate;
	private TranslateTransform? _discTranslate;
	private RotateTransform? _discRotate;
	private Grid? _locationViewport;
	private TextBlock? _locationText;
	private TranslateTransform? _locationTranslate;
	private ProjectSaveTrail? _loadTrail;
	private DispatcherTimer? _loadTrailDelay;
	/// <summary>
	/// Null means the next frame only records its timestamp and adds no rotation.
	/// </summary>
	private TimeSpan? _lastSpinTick;

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public string FamilyLabel
	{
		get => (string)GetValue(FamilyLabelProperty);
		set => SetValue(FamilyLabelProperty, value);
	}

	public string LocationText
	{
		get => (string)GetValue(LocationTextProperty);
		set => SetValue(LocationTextProperty, value);
	}

	public ImageSource? ThumbnailSource
	{
		get => (ImageSource?)GetValue(ThumbnailSourceProperty);
		set => SetValue(ThumbnailSourceProperty, value);
	}

	public bool IsLoading
	{
		get => (bool)GetValue(IsLoadingProperty);
		set => SetValue(IsLoadingProperty, value);
	}

	public RecentProjectCard()
	{
		// Removes the handler from the static Rendering event and halts the marquee and the
		// loading loop while the card is out of the tree.
		Unloaded += (sender, _) =>
		{
			var card = (RecentProjectCard)sender;
			card.StopSpin();
			card.StopLocationMarquee();
			card.EndLoadTrail();
		};
		// The unloaded trail was stopped, so a reload while still loading starts it again.
		Loaded += (sender, _) => ((RecentProjectCard)sender).ApplyLoadingState();
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		_cardTranslate = GetTemplateChild(CardTranslatePartName) as TranslateTransform;
		_discTranslate = GetTemplateChild(DiscTranslatePartName) as TranslateTransform;
		_discRotate = GetTemplateChild(DiscRotatePartName) as RotateTransform;
		_locationViewport = GetTemplateChild(LocationViewportPartName) as Grid;
		_locationText = GetTemplateChild(LocationTextPartName) as TextBlock;
		_locationTranslate = GetTemplateChild(LocationTranslatePartName) as TranslateTransform;
		_loadTrail = GetTemplateChild(LoadTrailPartName) as ProjectSaveTrail;
		ApplyLoadingState();
	}

	private void ApplyLoadingState()
	{
		if (IsLoading)
		{
			BeginLoadTrail();
			return;
		}

		EndLoadTrail();
	}

	private void BeginLoadTrail()
	{
		if (_loadTrail is null)
		{
			return;
		}

		// The trail becomes visible at once, but it paints nothing until Play runs after the
		// delay.
		_loadTrail.Visibility = Visibility.Visible;
		if (_loadTrailDelay is null)
		{
			_loadTrailDelay = new DispatcherTimer { Interval = LoadTrailDelay };
			_loadTrailDelay.Tick += OnLoadTrailDelayTick;
		}

		// Stop and then Start restarts the countdown, so repeated calls push the 120 ms delay back
		// instead of firing early.
		_loadTrailDelay.Stop();
		_loadTrailDelay.Start();
	}

	private void OnLoadTrailDelayTick(object? sender, EventArgs e)
	{
		_loadTrailDelay?.Stop();
		// Loading may have ended during the wait, and in that case the trail stays idle.
		if (IsLoading)
		{
			_loadTrail?.Play(loop: true);
		}
	}

	private void EndLoadTrail()
	{
		_loadTrailDelay?.Stop();
		// Only the looping is ended: the lap in progress finishes, and the trail clears its own
		// painting when the lap ends.
		_loadTrail?.StopLoop();
	}

	protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
	{
		base.OnMouseEnter(e);
		if (!IsEnabled)
		{
			return;
		}

		SlideTo(_cardTranslate, CardShiftPixels, Motion.Slow);
		SlideTo(_discTranslate, DiscShiftPixels, Motion.Slow);
		// Clearing the tick makes the first frame only set the baseline, so time spent away from
		// the card does not turn into rotation.
		_lastSpinTick = null;
		CompositionTarget.Rendering += OnRenderingTick;
		StartLocationMarquee();
	}

	protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		StopSpin();
		StopLocationMarquee();
		// Sliding back uses Motion.Base, a different duration from the Motion.Slow used on entry.
		SlideTo(_cardTranslate, 0, Motion.Base);
		SlideTo(_discTranslate, 0, Motion.Base);
	}

	private void StartLocationMarquee()
	{
		if (_locationViewport is null || _locationText is null || _locationTranslate is null)
		{
			return;
		}

		// This is how far the text overflows its viewport. For example, text 240 wide in a
		// 200-wide viewport gives 40 to scroll; the finite check rejects NaN or infinite widths.
		var distance = _locationText.DesiredSize.Width - _locationViewport.ActualWidth;
		if (!double.IsFinite(distance) || distance <= Marquee.OverflowTolerance)
		{
			return;
		}

		Marquee.Begin(_locationTranslate, distance);
	}

	private void StopLocationMarquee() => Marquee.Stop(_locationTranslate);

	private void StopSpin()
	{
		CompositionTarget.Rendering -= OnRenderingTick;
		_lastSpinTick = null;
	}

	private void OnRenderingTick(object? sender, EventArgs e)
	{
		if (_discRotate is null || e is not RenderingEventArgs args)
		{
			return;
		}

		if (_lastSpinTick is { } last)
		{
			// At 24 deg/s, a 1/60 s frame adds 0.4 degrees.
			var seconds = (args.RenderingTime - last).TotalSeconds;
			if (seconds > 0 && seconds <= MaxSpinStepSeconds)
			{
				// Modulo keeps the angle in [0, 360).
				_discRotate.Angle = (_discRotate.Angle + (SpinDegreesPerSecond * seconds)) % 360;
			}
		}

		_lastSpinTick = args.RenderingTime;
	}

	private static void SlideTo(TranslateTransform? transform, double offset, Duration duration)
	{
		// An animation with only a target value starts from the current animated value, so a slide
		// that is cut off mid-way turns around smoothly.
		transform?.BeginAnimation(
			TranslateTransform.XProperty,
			new DoubleAnimation(offset, duration) { EasingFunction = Motion.EaseOut });
	}
}
