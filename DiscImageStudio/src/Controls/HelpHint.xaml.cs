/*
 * A help glyph whose tooltip is the Hint text; hovering animates the glyph colour from the muted
 * to the primary text colour and fades in a circle, and leaving reverses both. Theme colours are
 * reread on load and whenever ThemeResolver signals a change, then applied without animation. The
 * static Changed event is subscribed on Loaded and removed on Unloaded, so an unloaded control
 * isn't held by it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DiscImageStudio.Services;

namespace DiscImageStudio.Controls;

public partial class HelpHint : UserControl
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint), typeof(string), typeof(HelpHint),
        new PropertyMetadata(string.Empty, (sender, _) => ((HelpHint)sender).UpdateHint()));

    private readonly SolidColorBrush _glyphBrush;
    private Color _activeColor;
    private Color _idleColor;
    private bool _hovered;

    public HelpHint()
    {
        InitializeComponent();
        // The brush is kept so its Color can be animated directly; the cast requires the glyph's
        // Foreground to be a SolidColorBrush.
        _glyphBrush = (SolidColorBrush)HelpGlyph.Foreground;
        RefreshThemeColors();
        UpdateHint();
        Root.MouseEnter += (_, _) => SetHovered(true);
        Root.MouseLeave += (_, _) => SetHovered(false);
        Loaded += (_, _) =>
        {
            // Removing before adding prevents a double subscription when Loaded fires more than
            // once.
            ThemeResolver.Changed -= ThemeResolver_Changed;
            ThemeResolver.Changed += ThemeResolver_Changed;
            RefreshThemeColors();
            ApplyVisual(animate: false);
        };
        Unloaded += (_, _) => ThemeResolver.Changed -= ThemeResolver_Changed;
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    private void ThemeResolver_Changed(object? sender, EventArgs e)
    {
        RefreshThemeColors();
        ApplyVisual(animate: false);
    }

    private void SetHovered(bool hovered)
    {
        _hovered = hovered;
        ApplyVisual(animate: true);
    }

    private void RefreshThemeColors()
    {
        _activeColor = ThemeValues.Color("TextPrimaryColor", Color.FromRgb(250, 250, 250));
        _idleColor = ThemeValues.Color("TextMutedColor", Color.FromRgb(140, 140, 146));
    }

    private void ApplyVisual(bool animate)
    {
        var targetColor = _hovered ? _activeColor : _idleColor;
        var targetOpacity = _hovered ? 1.0 : 0.0;
        if (animate)
        {
            _glyphBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(targetColor, Motion.Fast) { EasingFunction = Motion.EaseOut });
            HelpCircle.BeginAnimation(OpacityProperty,
                new DoubleAnimation(targetOpacity, Motion.Fast) { EasingFunction = Motion.EaseOut });
        }
        else
        {
            // Clearing the running animation first lets the direct assignment take effect; a held
            // animated value would otherwise override it.
            _glyphBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _glyphBrush.Color = targetColor;
            HelpCircle.BeginAnimation(OpacityProperty, null);
            HelpCircle.Opacity = targetOpacity;
        }
    }

    private void UpdateHint()
    {
        // A null or empty hint removes the tooltip entirely rather than showing an empty one.
        Root.ToolTip = string.IsNullOrEmpty(Hint) ? null : Hint;
    }
}
