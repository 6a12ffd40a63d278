/*
 * Shows a fixed strip of five workspace stages and reports which one the user clicks. Each change
 * of Current rebuilds the whole item list from the static Stages table, so the highlighted node is
 * recomputed rather than updated in place. A click is traced through the clicked element's
 * DataContext back to its StageItem and raised as StageActivated. The bar never sets Current
 * itself, so the owner must do that to move the highlight.
 */
using System.Windows;
using System.Windows.Controls;
using DiscImageStudio.Localization;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio.Controls;

/// <summary>Compact five-node stage strip: 设计 › 预览 › 导出 › 刻录 ⎇ 标定.
/// Clicking a node raises StageActivated for that stage.</summary>
public partial class StageBar : UserControl
{
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(Workspace), typeof(StageBar),
            new PropertyMetadata(Workspace.Home, (d, _) => ((StageBar)d).RebuildItems()));

    /// <summary>
    /// Array order sets both display order and the 1-based number shown on each node.
    /// </summary>
    private static readonly (Workspace Workspace, string Label)[] Stages =
    {
        (Workspace.Design, L.T("设计")),
        (Workspace.Preview, L.T("预览")),
        (Workspace.Export, L.T("导出")),
        (Workspace.Burn, L.T("刻录")),
        (Workspace.Calibration, L.T("标定")),
    };

    public StageBar()
    {
        InitializeComponent();
        // The default Current is Home, which is not in Stages, so at first no node is marked
        // current.
        RebuildItems();
    }

    public Workspace Current
    {
        get => (Workspace)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    public event Action<Workspace>? StageActivated;

    private void RebuildItems()
    {
        var list = new List<StageItem>(Stages.Length);
        // The number is 1-based: Preview at i = 1 gets IndexText "2".
        for (int i = 0; i < Stages.Length; i++)
            list.Add(new StageItem(Stages[i].Workspace, Stages[i].Label, i + 1, Current));
        // A new list instance is assigned each time, so the item containers are regenerated.
        StageList.ItemsSource = list;
    }

    private void Stage_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements whose DataContext is not a StageItem are ignored.
        if (sender is FrameworkElement element && element.DataContext is StageItem item)
            StageActivated?.Invoke(item.Workspace);
    }
}

/// <summary>Render state for one node; built by StageBar.RebuildItems.</summary>
public sealed class StageItem
{
    internal StageItem(Workspace workspace, string label, int index, Workspace current)
    {
        Workspace = workspace;
        Label = label;
        IndexText = index.ToString();
        // Calibration is the only stage flagged as a branch, which makes its BranchVisibility
        // Visible.
        IsBranch = workspace == Workspace.Calibration;
        IsCurrent = workspace == current;
    }

    /// <summary>Navigation target for a stage click.</summary>
    public Workspace Workspace { get; }
    public string Label { get; }
    public string IndexText { get; }
    public bool IsBranch { get; }
    public bool IsCurrent { get; }
    public Visibility BranchVisibility => IsBranch ? Visibility.Visible : Visibility.Collapsed;
}
