/*
 * A lookless card whose default style supplies a template with named parts for a header (icon,
 * title, subtitle), an actions slot and a status strip. OnApplyTemplate looks up each part, and
 * every property-change callback then pushes its value into those parts. Callbacks can fire before
 * any template exists, so each update tolerates missing parts. The status strip shows either
 * custom StatusContent or StatusText, and it hides itself when neither has anything to show.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace DiscImageStudio.Controls;

public class MonitorCard : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(MonitorCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((MonitorCard)sender).UpdateHeader()));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle),
        typeof(string),
        typeof(MonitorCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((MonitorCard)sender).UpdateHeader()));

    /// <summary>
    /// Nullable so that "no icon" can be expressed; null collapses the header icon and removes the
    /// title's left margin.
    /// </summary>
    public static readonly DependencyProperty IconKindProperty = DependencyProperty.Register(
        nameof(IconKind),
        typeof(PackIconLucideKind?),
        typeof(MonitorCard),
        new PropertyMetadata(null, (sender, _) => ((MonitorCard)sender).UpdateHeader()));

    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions),
        typeof(object),
        typeof(MonitorCard),
        new PropertyMetadata(null, (sender, _) => ((MonitorCard)sender).UpdateActions()));

    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
        nameof(StatusText),
        typeof(string),
        typeof(MonitorCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((MonitorCard)sender).UpdateStatus()));

    public static readonly DependencyProperty StatusContentProperty = DependencyProperty.Register(
        nameof(StatusContent),
        typeof(object),
        typeof(MonitorCard),
        new PropertyMetadata(null, (sender, _) => ((MonitorCard)sender).UpdateStatus()));

    /// <summary>
    /// Template parts resolved in OnApplyTemplate; each stays null if the template lacks it or it
    /// has a different type.
    /// </summary>
    private TextBlock? _titleText;
    private TextBlock? _subtitleText;
    private PackIconLucide? _headerIcon;
    private ContentPresenter? _actionHost;
    private Border? _statusStrip;
    private TextBlock? _statusTextBlock;
    private ContentPresenter? _statusContent;

    private const string PartTitle = "PART_Title";
    private const string PartSubtitle = "PART_Subtitle";
    private const string PartHeaderIcon = "PART_HeaderIcon";
    private const string PartActions = "PART_Actions";
    private const string PartStatusStrip = "PART_StatusStrip";
    private const string PartStatusText = "PART_StatusText";
    private const string PartStatusContent = "PART_StatusContent";

    static MonitorCard()
    {
        // Points the default style key at this type, so the theme style for MonitorCard and its
        // template get applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MonitorCard), new FrameworkPropertyMetadata(typeof(MonitorCard)));
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public PackIconLucideKind? IconKind { get => (PackIconLucideKind?)GetValue(IconKindProperty); set => SetValue(IconKindProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public string StatusText { get => (string)GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }
    public object? StatusContent { get => GetValue(StatusContentProperty); set => SetValue(StatusContentProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _titleText = GetTemplateChild(PartTitle) as TextBlock;
        _subtitleText = GetTemplateChild(PartSubtitle) as TextBlock;
        _headerIcon = GetTemplateChild(PartHeaderIcon) as PackIconLucide;
        _actionHost = GetTemplateChild(PartActions) as ContentPresenter;
        _statusStrip = GetTemplateChild(PartStatusStrip) as Border;
        _statusTextBlock = GetTemplateChild(PartStatusText) as TextBlock;
        _statusContent = GetTemplateChild(PartStatusContent) as ContentPresenter;

        // Callbacks that ran before the template existed had no parts to write to, so all three
        // updates run again once the parts are found.
        UpdateHeader();
        UpdateActions();
        UpdateStatus();
    }

    private void UpdateHeader()
    {
        // Until the template is applied these parts are null; a part the template lacks only
        // skips its own updates.
        _titleText?.Text = Title;
        var icon = IconKind;
        // Kind is set only for a non-null icon; with null the previous kind stays, but the icon is
        // collapsed.
        if (icon is not null)
            _headerIcon?.Kind = icon.Value;
        _headerIcon?.Visibility = icon is null ? Visibility.Collapsed : Visibility.Visible;
        // An 8 px gap separates the title from a visible icon.
        _titleText?.Margin = icon is null ? new Thickness(0) : new Thickness(8, 0, 0, 0);

        _subtitleText?.Text = Subtitle;
        _subtitleText?.Visibility = string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateActions()
    {
        if (_actionHost is not null)
            _actionHost.Content = Actions;
    }

    private void UpdateStatus()
    {
        // Without both the strip and the text block nothing is updated; the custom content
        // presenter is optional.
        if (_statusStrip is null || _statusTextBlock is null)
            return;

        // Content wins over text: with StatusContent set, the text block is collapsed even when
        // StatusText is non-empty.
        var hasContent = StatusContent is not null;
        if (_statusContent is not null)
        {
            _statusContent.Content = StatusContent;
            _statusContent.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        }

        _statusTextBlock.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
        _statusTextBlock.Text = StatusText;
        // The strip shows if either source has something, and whitespace-only text counts as
        // empty. For example, StatusText " " with no content collapses the strip.
        _statusStrip.Visibility = hasContent || !string.IsNullOrWhiteSpace(StatusText)
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
