/*
 * Builds one StageItem per entry in the fixed Stages table and marks the item that matches
 * Current. The list is rebuilt whenever Current or the UI language changes. Clicking an item
 * raises StageActivated with that item's workspace and does not change Current itself, so the
 * owner decides whether to switch.
 */
using System.Windows;
using System.Windows.Controls;
using DiscImageStudio.Localization;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio.Controls;

public sealed class StageItem
{
    internal StageItem(Workspace workspace, string label, bool isGroupStart, Workspace current)
    {
        Workspace = workspace;
        Label = label;
        IsGroupStart = isGroupStart;
        // CalibrationBurn has no item of its own, so it highlights Calibration. For example,
        // Current = CalibrationBurn makes IsCurrent true only for the Calibration item.
        IsCurrent = workspace == current
            || (workspace == Workspace.Calibration && current == Workspace.CalibrationBurn);
    }

    public Workspace Workspace { get; }
    public string Label { get; }
    public bool IsGroupStart { get; }
    /// <summary>
    /// Lets the item template show a divider before the item that opens a group.
    /// </summary>
    public Visibility GroupDividerVisibility => IsGroupStart ? Visibility.Visible : Visibility.Collapsed;

    public bool IsCurrent { get; }
}

public partial class StageBar : UserControl
{
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(Workspace), typeof(StageBar), new PropertyMetadata(Workspace.Home, static (sender, _) => ((StageBar)sender).RebuildItems()));

    /// <summary>
    /// Array order is display order. Keys are passed to L.T on every rebuild, so labels follow the
    /// current language.
    /// </summary>
    private static readonly (Workspace Workspace, string LabelKey)[] Stages =
    [
        (Workspace.Design, "设计"),
        (Workspace.Export, "导出"),
        (Workspace.Burn, "刻录"),
        (Workspace.Preview, "预览"),
        (Workspace.Calibration, "标定")
    ];

    /// <summary>
    /// Preview opens the second group, so it is the only item with IsGroupStart true.
    /// </summary>
    private const Workspace CalibrationGroupStart = Workspace.Preview;

    public event Action<Workspace>? StageActivated;

    public StageBar()
    {
        InitializeComponent();
        RebuildItems();
        Loaded += (_, _) =>
        {
            RebuildItems();
            L.LanguageChanged -= Language_LanguageChanged;
            L.LanguageChanged += Language_LanguageChanged;
        };
        Unloaded += (_, _) => L.LanguageChanged -= Language_LanguageChanged;
    }

    public Workspace Current
    {
        get => (Workspace)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    private void Language_LanguageChanged(object? sender, EventArgs e) => RebuildItems();

    private void RebuildItems()
    {
        var items = new List<StageItem>(Stages.Length);
        foreach (var (workspace, labelKey) in Stages)
        {
            items.Add(new StageItem(
                workspace,
                L.T(labelKey),
                workspace == CalibrationGroupStart,
                Current));
        }

        // A new list is assigned on every rebuild because StageItem is immutable. Label and
        // IsCurrent are fixed at construction, so they must be recomputed.
        StageList.ItemsSource = items;
    }

    private void Stage_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the StageItem bound from ItemsSource. Clicks from
        // elements without one are ignored.
        if ((sender as FrameworkElement)?.DataContext is StageItem item)
        {
            StageActivated?.Invoke(item.Workspace);
        }
    }
}
