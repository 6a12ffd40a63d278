using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio.Views;

/// <summary>The image-design page: palette → stage → properties.</summary>
public partial class DesignView : UserControl
{
    // Below this width the three columns stack.
    private const double NarrowBreakpoint = 900;
    /// <summary>
    /// In the stacked layout the canvas card gets this fixed height in place of stretching to the
    /// viewport.
    /// </summary>
    private const double StackedCanvasHeight = 380;
    /// <summary>
    /// Fixed layers-card height when stacked; in the three-column layout it is also the floor for
    /// the card's maximum height.
    /// </summary>
    private const double StackedLayersHeight = 260;
    // While the scroll area is still laying itself out it reports a viewport
    // of roughly zero; stretching to that would collapse the columns.
    private const double MinimumViewportForStretch = 100;

    private readonly DesignViewModel _viewModel;

    public DesignView(DesignViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PreviewKeyDown tunnels, so the page sees keys before the focused child does.
        _viewModel = viewModel;
        PreviewKeyDown += OnPagePreviewKeyDown;
    }

    /// <summary>Canvas keyboard shortcuts, page-level so they work without
    /// the canvas holding focus — but inert while a text field, the slider
    /// or a radio button has focus.</summary>
    private void OnPagePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed in these controls keep their own meaning there.
        if (System.Windows.Input.Keyboard.FocusedElement
            is TextBoxBase
            or Slider
            or RadioButton)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape when _viewModel.SelectedLayer is not null:
                _viewModel.SelectedLayer = null;
                e.Handled = true;
                break;
            case Key.Delete when _viewModel.SelectedLayer is not null:
                _viewModel.RemoveSelectedCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down
                when _viewModel.SelectedLayer is { } layer:
                double dx = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0;
                double dy = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
                // One click per press is 1mm; holding the key repeats at the
                // standard keyboard rate — fine manual positioning.
                layer.TranslateXMm = Math.Round(layer.TranslateXMm + dx, 2);
                layer.TranslateYMm = Math.Round(layer.TranslateYMm + dy, 2);
                e.Handled = true;
                break;
        }
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e) => UpdateResponsiveLayout();

    private void ZoomInClick(object sender, RoutedEventArgs e) => DesignCanvas.ZoomIn();
    private void ZoomOutClick(object sender, RoutedEventArgs e) => DesignCanvas.ZoomOut();
    private void ResetCanvasZoomClick(object sender, RoutedEventArgs e) => DesignCanvas.ResetView();

    private void OnFilesCardVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        UpdateResponsiveLayout();

    private void OnWorkScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only size changes matter here; a plain scroll changes just the offset and would
        // otherwise relayout on every wheel tick.
        if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0
            || e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0)
        {
            UpdateResponsiveLayout();
        }
    }

    /// <summary>
    /// Switches between the three-column and the stacked layout and, in the
    /// three-column layout, sizes the panels to the scroll area's live viewport.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        // Size and visibility events can arrive before the named elements are connected.
        if (Workspace is null || WorkScroll is null)
        {
            return;
        }

        // The stacked branch returns early, so viewport stretching only ever applies to the
        // three-column layout.
        if (ActualWidth < NarrowBreakpoint)
        {
            // NaN means automatic height, so the stacked content sets the height and the outer
            // scroll area scrolls it.
            Workspace.Height = double.NaN;
            LeftRail.MinHeight = 0;
            RightRail.MinHeight = 0;
            ToneRail.RailHeightBudget = null;
            StageRow.Height = GridLength.Auto;
            CanvasCard.Height = StackedCanvasHeight;
            LayersCard.MaxHeight = double.PositiveInfinity;
            LayersCard.Height = StackedLayersHeight;
            LeftRailScroll.Margin = new Thickness(0, 16, 0, 0);
            LeftRailScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // With the scrollbar disabled, an offset left from the three-column layout would hide
            // content with no way to reach it.
            LeftRailScroll.ScrollToVerticalOffset(0);
            LayersColumn.Width = new GridLength(1, GridUnitType.Star);
            CanvasLeadColumn.Width = new GridLength(0);
            CanvasColumn.Width = new GridLength(0);
            PropsLeadColumn.Width = new GridLength(0);
            PropsColumn.Width = new GridLength(0);
            // Stage on top, then the left rail, then the right rail, each
            // spanning the full width.
            Grid.SetColumn(CanvasCard, 0);
            Grid.SetColumnSpan(CanvasCard, 5);
            Grid.SetColumn(LeftRailScroll, 0);
            Grid.SetColumnSpan(LeftRailScroll, 5);
            Grid.SetRow(LeftRailScroll, 1);
            RightRailScroll.Margin = new Thickness(0, 16, 0, 0);
            RightRailScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            RightRailScroll.ScrollToVerticalOffset(0);
            Grid.SetColumn(RightRailScroll, 0);
            Grid.SetColumnSpan(RightRailScroll, 5);
            Grid.SetRow(RightRailScroll, 2);
            return;
        }
        else
        {
            // Resets every property the stacked branch sets, so switching back to three columns
            // fully restores the layout.
            StageRow.Height = new GridLength(1, GridUnitType.Star);
            CanvasCard.Height = double.NaN;
            LayersCard.Height = double.NaN;
            LeftRailScroll.Margin = new Thickness(0);
            LeftRailScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            RightRailScroll.Margin = new Thickness(0);
            RightRailScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            LayersColumn.Width = (GridLength)FindResource("SidePanelWidth");
            CanvasLeadColumn.Width = new GridLength(16);
            CanvasColumn.Width = new GridLength(1, GridUnitType.Star);
            PropsLeadColumn.Width = new GridLength(16);
            PropsColumn.Width = (GridLength)FindResource("SidePanelWidth");
            Grid.SetColumn(CanvasCard, 2);
            Grid.SetColumnSpan(CanvasCard, 1);
            Grid.SetColumn(LeftRailScroll, 0);
            Grid.SetColumnSpan(LeftRailScroll, 1);
            Grid.SetRow(LeftRailScroll, 0);
            Grid.SetColumn(RightRailScroll, 4);
            Grid.SetColumnSpan(RightRailScroll, 1);
            Grid.SetRow(RightRailScroll, 0);
        }

        // Stretch the workspace and the rails to the viewport.
        double viewportHeight = WorkScroll.ViewportHeight;
        Workspace.Height = viewportHeight > MinimumViewportForStretch
            ? viewportHeight - 2
            : double.NaN;

        LeftRail.MinHeight = LeftRailScroll.ViewportHeight > MinimumViewportForStretch
            ? LeftRailScroll.ViewportHeight
            : 0;

        // The layers card may grow to what the left rail's viewport leaves
        // beside the files card, but never below the stacked height.
        double filesCardHeight = FilesCardGate.Visibility == Visibility.Visible ? FilesCardGate.ActualHeight : 0;
        // Example: viewport 700 with a 300-high files card gives 400; viewport 450 gives 150,
        // which is raised to 260.
        LayersCard.MaxHeight = Math.Max(StackedLayersHeight, LeftRailScroll.ViewportHeight - filesCardHeight);

        RightRail.MinHeight = RightRailScroll.ViewportHeight > MinimumViewportForStretch
            ? RightRailScroll.ViewportHeight
            : 0;

        // The tone panel gets what the right rail's viewport leaves below
        // the properties card.
        if (RightRailScroll.ViewportHeight > MinimumViewportForStretch && ToneCard.ActualHeight > 0)
        {
            double toneBorder = ToneCard.Padding.Top + ToneCard.Padding.Bottom
                + ToneCard.BorderThickness.Top + ToneCard.BorderThickness.Bottom;
            // Example: viewport 800, properties card 500, top margin 16, padding and border 28 in
            // total gives a budget of 256.
            ToneRail.RailHeightBudget = RightRailScroll.ViewportHeight
                - PropsCard.ActualHeight - ToneCard.Margin.Top - toneBorder;
        }
        else
        {
            ToneRail.RailHeightBudget = null;
        }
    }
}
