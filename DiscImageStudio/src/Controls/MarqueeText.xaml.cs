/*
 * Shows one line of text in a fixed viewport and re-checks for overflow whenever the text, the
 * active flag or either size changes, or the control loads. Overflowing text gets a tooltip with
 * the full text and a right-edge fade mask. While IsActive is true it also gets the Marquee
 * back-and-forth scroll. Otherwise the scroll is stopped, and text that fits is centred by
 * offsetting the transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiscImageStudio.Controls;

/// <summary>
/// 在固定宽度栏内展示单行文本；仅当文本超出可视宽度时才进行近端点停留的往复滚动。
/// </summary>
public partial class MarqueeText : UserControl
{
    /// <summary>
    /// Shared by all instances; CreateEdgeFadeMask freezes it, so a single brush can serve every
    /// control.
    /// </summary>
    private static readonly Brush EdgeFadeMask = CreateEdgeFadeMask();

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text),
        typeof(string),
        typeof(MarqueeText),
        new PropertyMetadata(string.Empty, (sender, _) => ((MarqueeText)sender).RefreshScroll()));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive),
        typeof(bool),
        typeof(MarqueeText),
        new PropertyMetadata(false, (sender, _) => ((MarqueeText)sender).RefreshScroll()));

    public MarqueeText()
    {
        InitializeComponent();
        Viewport.SizeChanged += (_, _) => RefreshScroll();
        LabelText.SizeChanged += (_, _) => RefreshScroll();
        // A reload with an unchanged size fires no size change, so loading restarts the scroll.
        Loaded += (_, _) => RefreshScroll();
        Unloaded += (_, _) => Marquee.Stop(LabelTranslate);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// 由宿主通过 DataTrigger 精确控制：
    /// <para>true — 执行截断文本的水平往复滚动</para>
    /// <para>false — 文本长度不超栏宽时水平居中显示</para>
    /// </summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private void RefreshScroll()
    {
        var contentWidth = LabelText.DesiredSize.Width;
        var viewportWidth = Viewport.ActualWidth;
        // Before the first measure or layout the widths are zero, so nothing changes until real
        // widths exist.
        if (!double.IsFinite(contentWidth) || !double.IsFinite(viewportWidth) || contentWidth <= 0 || viewportWidth <= 0)
            return;

        var overflow = contentWidth - viewportWidth;
        var hasOverflow = overflow > Marquee.OverflowTolerance;
        ToolTip = hasOverflow ? Text : null;
        Viewport.OpacityMask = hasOverflow ? EdgeFadeMask : null;

        if (IsActive && hasOverflow)
        {
            Marquee.Begin(LabelTranslate, overflow);
            return;
        }

        Marquee.Stop(LabelTranslate);
        // The animation is removed first because an active animation would override this local X
        // value. For example, 80 px text in a 120 px viewport gets X = 20, while overflowing text
        // that is inactive rests at 0.
        LabelTranslate.X = hasOverflow ? 0 : (viewportWidth - contentWidth) / 2;
    }

    private static Brush CreateEdgeFadeMask()
    {
        // The mask is opaque across the first 89% of the width, then fades to transparent at the
        // right edge.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Colors.White, 0),
                new GradientStop(Colors.White, 0.89),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
            }
        };
        gradient.Freeze();
        return gradient;
    }
}
