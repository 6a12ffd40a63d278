/*
 * A button shown as a recent-project card that animates on hover. On mouse enter it slides the
 * card and disc transforms taken from the template, spins the disc on every rendered frame, and
 * starts a Marquee on the location text when the text is wider than its viewport. Mouse leave
 * slides both back and stops the spin and the Marquee; unloading also stops the spin and the
 * Marquee. Any template part that is missing or has another type stays null and its effect is
 * skipped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiscImageStudio.Controls;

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

    private const string CardTranslatePartName = "PART_CardTranslate";
    private const string DiscTranslatePartName = "PART_DiscTranslate";
    private const string DiscRotatePartName = "PART_DiscRotate";
    private const string LocationViewportPartName = "PART_LocationViewport";
    private const string LocationTextPartName = "PART_LocationText";
    private const string LocationTranslatePartName = "PART_LocationTranslate";

    /// <summary>
    /// A negative X moves the card 6 px left on hover; the disc moves 10 px right.
    /// </summary>
    private const double CardShiftPixels = -6;
    private const double DiscShiftPixels = 10;
    /// <summary>
    /// At 24 degrees per second, one full turn takes 15 seconds.
    /// </summary>
    private const double SpinDegreesPerSecond = 24;

    // Keeps a frozen disc from jumping ahead when rendering resumes.
    private const double MaxSpinStepSeconds = 0.5;

    private TranslateTransform? _cardTranslate;
    private TranslateTransform? _discTranslate;
    private RotateTransform? _discRotate;
    private Grid? _locationViewport;
    private TextBlock? _locationText;
    private TranslateTransform? _locationTranslate;
    /// <summary>
    /// Null means the next tick only records a timestamp, without rotating.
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

    public RecentProjectCard()
    {
        // Stop the ticker without waiting for the next mouse event.
        Unloaded += (sender, _) =>
        {
            RecentProjectCard card = (RecentProjectCard)sender;
            card.StopSpin();
            card.StopLocationMarquee();
        };
    }

    /// <summary>
    /// Each part is null when the template lacks it or it has a different type; every use checks
    /// for that.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _cardTranslate = GetTemplateChild(CardTranslatePartName) as TranslateTransform;
        _discTranslate = GetTemplateChild(DiscTranslatePartName) as TranslateTransform;
        _discRotate = GetTemplateChild(DiscRotatePartName) as RotateTransform;
        _locationViewport = GetTemplateChild(LocationViewportPartName) as Grid;
        _locationText = GetTemplateChild(LocationTextPartName) as TextBlock;
        _locationTranslate = GetTemplateChild(LocationTranslatePartName) as TranslateTransform;
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);

        if (!IsEnabled)
        {
            return;
        }

        SlideTo(_cardTranslate, CardShiftPixels, Motion.Slow);
        SlideTo(_discTranslate, DiscShiftPixels, Motion.Slow);

        // Clearing the timestamp keeps the first tick from counting the time since the previous
        // hover.
        _lastSpinTick = null;
        CompositionTarget.Rendering += OnRenderingTick;

        StartLocationMarquee();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);

        StopSpin();
        StopLocationMarquee();

        SlideTo(_cardTranslate, 0, Motion.Base);
        SlideTo(_discTranslate, 0, Motion.Base);
    }

    private void StartLocationMarquee()
    {
        if (_locationViewport is null ||
            _locationText is null ||
            _locationTranslate is null)
        {
            return;
        }

        // A positive overflow means the measured text is wider than the visible viewport and is
        // clipped.
        double overflow = _locationText.DesiredSize.Width - _locationViewport.ActualWidth;

        // Non-finite values and overflow within the Marquee tolerance leave the text still.
        if (!double.IsFinite(overflow) || overflow <= Marquee.OverflowTolerance)
        {
            return;
        }

        Marquee.Begin(_locationTranslate, overflow);
    }

    private void StopLocationMarquee()
    {
        Marquee.Stop(_locationTranslate);
    }

    private void StopSpin()
    {
        CompositionTarget.Rendering -= OnRenderingTick;
        _lastSpinTick = null;
    }

    /// <summary>
    /// Turns the disc by elapsed rendering time, so a 1/60 s frame adds 0.4 degrees. Gaps that are
    /// not positive or are over 0.5 s leave the angle unchanged, but still update the timestamp.
    /// </summary>
    private void OnRenderingTick(object? sender, EventArgs e)
    {
        if (_discRotate is null || e is not RenderingEventArgs rendering)
        {
            return;
        }

        if (_lastSpinTick is { } previous)
        {
            double elapsed = (rendering.RenderingTime - previous).TotalSeconds;

            if (elapsed > 0 && elapsed <= MaxSpinStepSeconds)
            {
                // The modulo keeps the angle below 360 during a long hover.
                _discRotate.Angle = (_discRotate.Angle + (SpinDegreesPerSecond * elapsed)) % 360;
            }
        }

        _lastSpinTick = rendering.RenderingTime;
    }

    /// <summary>
    /// An animation given only a target starts from the current animated value, so leaving in the
    /// middle of a slide reverses it smoothly. A null transform does nothing.
    /// </summary>
    private static void SlideTo(TranslateTransform? transform, double offset, Duration duration)
    {
        transform?.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(offset, duration)
            {
                EasingFunction = Motion.EaseOut
            });
    }
}
