using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using DiscImageStudio.Controls;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio.Views
{
    /// <summary>
    /// Disc Designer workspace: layer list, the design canvas, the slide-out Files card,
    /// and the property and tone cards.
    /// </summary>
    /// <remarks>
    /// Layout sizing: below 900 px the Layers and Properties rails stack under the canvas.
    /// The canvas then keeps a fixed 380 px height and the Layers card a fixed 260 px
    /// height; the rails' own scroll bars are switched off and the outer work-area scroll
    /// viewer carries the overflow. At or above the breakpoint the side-by-side columns
    /// return, and the rails are stretched to the viewport height when there is room.
    /// The layout is recomputed on size changes and on work-area extent/viewport changes.
    /// </remarks>
    public partial class DesignView : UserControl
    {
        private const double NarrowBreakpoint = 900;
        private const double StackedCanvasHeight = 380;
        private const double StackedLayersHeight = 260;
        /// <summary>
        /// A viewport at or below this height is not used for stretching; the work area and rails
        /// fall back to their content height.
        /// </summary>
        private const double MinimumViewportForStretch = 100;

        /// <summary>
        /// One duration shared by the row shifts, the snap-back on cancel and the ghost fade, so
        /// they finish together.
        /// </summary>
        private static readonly TimeSpan RowShiftDuration = TimeSpan.FromMilliseconds(160);

        private readonly DesignViewModel _viewModel;

        // The "press" of a layer-row press-and-slide drag.
        private DesignLayerViewModel? _pressLayer;
        private Point _pressPoint;
        private LayerDragSession? _layerDrag;

        public DesignView(DesignViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _viewModel = viewModel;

            PreviewKeyDown += OnPagePreviewKeyDown;
        }

        private void OnPagePreviewKeyDown(object sender, KeyEventArgs e)
        {
            // An in-flight layer drag takes priority: Escape cancels it in place, without
            // moving the layer a single slot.
            if (_layerDrag != null && e.Key == Key.Escape)
            {
                FinishLayerDrag(commit: false);
                e.Handled = true;
                return;
            }

            // Arrow-nudge the selected layer. Never steal typing/caret movement from text
            // inputs, sliders, or option buttons. Escape clears the selection; nudge and
            // delete do nothing without a selection.
            var focused = Keyboard.FocusedElement;
            // The page sees keys during the tunneling preview, before the focused control does, so
            // editing keys in these controls must be passed through untouched.
            if (focused is TextBoxBase or Slider or RadioButton)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.Escape:
                    if (_viewModel.SelectedLayer != null)
                    {
                        _viewModel.SelectedLayer = null;
                        e.Handled = true;
                    }
                    break;

                // Up and Down map to negative and positive Y respectively, matching screen
                // coordinates where Y grows downward.
                case Key.Left or Key.Right or Key.Up or Key.Down:
                    var layer = _viewModel.SelectedLayer;
                    if (layer == null)
                    {
                        break;
                    }
                    // 1 mm per key press, rounded to 2 dp so repeated nudges don't drift.
                    var dx = e.Key == Key.Left ? -1.0 : e.Key == Key.Right ? 1.0 : 0.0;
                    var dy = e.Key == Key.Up ? -1.0 : e.Key == Key.Down ? 1.0 : 0.0;
                    layer.TranslateXMm = Math.Round(layer.TranslateXMm + dx, 2);
                    layer.TranslateYMm = Math.Round(layer.TranslateYMm + dy, 2);
                    e.Handled = true;
                    break;

                case Key.Delete:
                    if (_viewModel.SelectedLayer != null)
                    {
                        _viewModel.RemoveSelectedCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
        }

        // ---- Layer row press & slide. The whole row is the drag
        // handle. While the drag is in flight a snapshot ghost follows the pointer and the
        // other rows shift to preview the drop slot; the layer is moved on release.
        // Escape or a lost capture cancels with no slot change at all.

        /// <summary>Mouse-down on any row: select the row, arm a drag and capture the
        /// mouse to the list; the drag itself only begins once movement passes the
        /// system drag threshold.</summary>
        private void OnLayerListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reset on every press, so a press on a button or on empty list space cannot leave an
            // earlier row armed.
            _pressLayer = null;
            var source = ToVisual(e.OriginalSource as DependencyObject);
            // Buttons inside a row keep their own click handling: no selection, no capture, no
            // drag.
            if (_layerDrag != null || IsInsideButton(source))
            {
                return;
            }
            if (source != null
                && ItemsControl.ContainerFromElement(LayerList, source) is ListBoxItem { DataContext: DesignLayerViewModel layer })
            {
                _pressLayer = layer;
                _pressPoint = e.GetPosition(LayerList);
                // A plain left-press selects, so the Add/Move/Delete buttons target the
                // pressed layer.
                LayerList.SelectedItem = layer;
                // Capture keeps move and release events arriving at the list while the pointer is
                // outside it.
                Mouse.Capture(LayerList, CaptureMode.Element);
            }
        }

        private void OnLayerListPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_layerDrag != null)
            {
                return;
            }
            // Right-press does not move the ListBox selection by itself, so the context
            // menu would target a different layer than the one clicked. Select the
            // right-clicked layer here so the menu acts on it. No capture is taken.
            var source = ToVisual(e.OriginalSource as DependencyObject);
            if (source != null
                && ItemsControl.ContainerFromElement(LayerList, source) is ListBoxItem { DataContext: DesignLayerViewModel layer })
            {
                LayerList.SelectedItem = layer;
            }
        }

        private void OnLayerListPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_layerDrag != null)
            {
                UpdateLayerDrag(e.GetPosition(LayerList));
                e.Handled = true;
                return;
            }
            // The button state is checked as well, because a release missed while not captured
            // would otherwise leave the row armed.
            if (_pressLayer == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var point = e.GetPosition(LayerList);
            if (Math.Abs(point.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(point.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            // Either axis passing the system threshold starts the drag; a press that stays inside
            // the threshold on both axes remains a plain click.
            BeginLayerDrag(_pressLayer, point);
            e.Handled = true;
        }

        private void OnLayerListPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_layerDrag != null)
            {
                FinishLayerDrag(commit: true);
                e.Handled = true;
            }
            // After a drag, FinishLayerDrag has already released capture, so this branch only runs
            // for a press that never became a drag. Releasing here raises LostMouseCapture, whose
            // FinishLayerDrag call then finds no session.
            _pressLayer = null;
            // Captured single clicks must release themselves.
            if (Mouse.Captured == LayerList)
            {
                Mouse.Capture(null);
            }
        }

        private void OnLayerListLostMouseCapture(object sender, MouseEventArgs e)
        {
            // Any capture loss that is not a normal release cancels the drag without a move.
            _pressLayer = null;
            FinishLayerDrag(commit: false);
        }

        private void BeginLayerDrag(DesignLayerViewModel layer, Point pointer)
        {
            // A drag needs a realized, laid-out container to snapshot and measure; otherwise the
            // press simply never becomes a drag.
            if (LayerList.ItemContainerGenerator.ContainerFromItem(layer)
                    is not ListBoxItem container
                || container.ActualWidth <= 0
                || container.ActualHeight <= 0)
            {
                return;
            }

            var from = LayerList.Items.IndexOf(layer);
            if (from < 0)
            {
                return;
            }

            // Snapshot the row containers once; slot mapping works on these for the rest
            // of the drag.
            var rows = new ListBoxItem?[LayerList.Items.Count];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = LayerList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
            }
            var containerOrigin = container
                .TransformToAncestor(LayerList)
                .Transform(new Point(0, 0));
            // Pointer offset inside the pressed row, e.g. a press at (30, 95) on a row whose
            // origin is (0, 80) gives a grab of (30, 15).
            var grab = pointer - containerOrigin;
            var scroller = FindScrollViewer(LayerList);
            var ghost = CreateGhost(container, container.ActualWidth, container.ActualHeight);

            // Everything the overlay needs is measured BEFORE the ghost joins it, so the
            // placement math is independent of the overlay's current visuals.
            var overlayOffset = (Vector)LayerList.TranslatePoint(new Point(0, 0), DragOverlay);
            DragOverlay.Children.Clear();
            DragOverlay.Children.Add(ghost);

            // Only the original goes invisible — the rows around it keep laying out with
            // its full height, which is what makes the others displace as it slides.
            container.Opacity = 0;

            _layerDrag = new LayerDragSession
            {
                Layer = layer,
                Container = container,
                Ghost = ghost,
                OverlayOffset = overlayOffset,
                Rows = rows,
                From = from,
                RowHeight = container.ActualHeight,
                Grab = grab,
                Scroller = scroller,
                Slot = -1
            };
            // Slot starts at -1, so this first update always runs ApplyRowShifts. That places the
            // ghost and gives every realized row a TranslateTransform before any real shift
            // happens.
            UpdateLayerDrag(pointer);
        }

        private void UpdateLayerDrag(Point pointer)
        {
            var drag = _layerDrag;
            if (drag == null)
            {
                return;
            }

            // The ghost rides at the grab offset under the pointer, so the card stays
            // where the pointer first took it.
            Canvas.SetLeft(drag.Ghost, pointer.X + drag.OverlayOffset.X - drag.Grab.X);
            Canvas.SetTop(drag.Ghost, pointer.Y + drag.OverlayOffset.Y - drag.Grab.Y);
            AutoScroll(drag, pointer);

            var slot = SlotAt(drag, pointer.Y);
            // Shifts are only re-applied when the slot changes; re-applying on every mouse move
            // would restart each row's 160 ms animation.
            if (slot == drag.Slot)
            {
                return;
            }
            drag.Slot = slot;
            ApplyRowShifts(drag);
        }

        /// <summary>The slot the pointer belongs to: a row claims its top half as the
        /// slot before it and its bottom half as the slot after it. Containers shift via
        /// RenderTransform while dragging, so each row's current shift is subtracted from
        /// its transformed origin.</summary>
        private int SlotAt(LayerDragSession drag, double pointerY)
        {
            var slot = 0;
            for (var i = 0; i < drag.Rows.Length; i++)
            {
                var row = drag.Rows[i];
                // Unrealized rows lie outside the viewport: those above it count as passed, and
                // those after the realized rows are below it, out of the pointer's reach.
                if (row == null)
                {
                    if (i > 0 && drag.Rows[i - 1] != null)
                    {
                        return slot;
                    }
                    slot = i + 1;
                    continue;
                }
                // TransformToAncestor includes the row's RenderTransform, so the current preview
                // shift is removed to hit-test against rest positions. Otherwise the displaced
                // rows would move the half-row boundaries and the slot would flip back and forth
                // under a still pointer.
                var shift = (row.RenderTransform as TranslateTransform)?.Y ?? 0;
                var top = row.TransformToAncestor(LayerList).Transform(new Point(0, 0)).Y - shift;
                // Half-row rule, e.g. a row at top 40 with height 30: a pointer Y up to 55 yields
                // the slot before it, and anything lower moves on to the next row.
                if (pointerY <= top + row.ActualHeight / 2)
                {
                    return slot;
                }
                slot = i + 1;
            }
            // Past the last realized row the slot is Rows.Length, i.e. after the last item.
            return slot;
        }

        /// <summary>Closed-gap preview: only the rows between the source slot and the
        /// hover slot move — one row height against the travel direction. The source row
        /// itself is left alone.</summary>
        private static void ApplyRowShifts(LayerDragSession drag)
        {
            var h = drag.RowHeight;
            for (var i = 0; i < drag.Rows.Length; i++)
            {
                if (i == drag.From)
                {
                    continue;
                }
                if (drag.Rows[i] is not { } row)
                {
                    continue;
                }
                var target = 0.0;
                // Slot is an insertion index into the list as it was at drag start, with the
                // dragged row still counted, so both From and From + 1 mean "stay". Example: From
                // = 2, Slot = 5 lifts rows 3 and 4 by one row height; From = 4, Slot = 1 drops
                // rows 1, 2 and 3.
                if (drag.Slot > drag.From && i > drag.From && i < drag.Slot)
                {
                    target = -h;
                }
                else if (drag.Slot < drag.From && i >= drag.Slot && i < drag.From)
                {
                    target = h;
                }
                AnimateRowShift(row, target);
            }
        }

        private static void AnimateRowShift(ListBoxItem row, double target)
        {
            if (row.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                row.RenderTransform = transform;
            }
            var from = transform.Y;
            // Within half a pixel of the target the row is left alone, so a running or finished
            // animation is not restarted for no visible change.
            if (Math.Abs(from - target) < 0.5)
            {
                return;
            }
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                from, target, RowShiftDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <param name="commit">True on a real release: the layer is moved to
        /// <see cref="LayerDragSession.Slot"/>; false on Escape / lost capture, which only
        /// restores the view.</param>
        private void FinishLayerDrag(bool commit)
        {
            var drag = _layerDrag;
            if (drag == null)
            {
                return;
            }
            // Cleared before the capture is released: Mouse.Capture(null) raises LostMouseCapture
            // synchronously, and that handler re-enters this method, which must then find no
            // session and return.
            _layerDrag = null;

            if (Mouse.Captured == LayerList)
            {
                Mouse.Capture(null);
            }

            // A committed drop removes the ghost at once. A cancel fades it out over the same
            // duration as the rows sliding back.
            RetireGhost(drag.Ghost, fade: !commit);
            // The card is opaque again before the move (and before any restore): the
            // ListBox's container recycling never sees a pooled item with stale opacity.
            drag.Container.Opacity = 1;
            ClearRowShifts(drag, animate: !commit);

            if (commit && drag.Slot >= 0)
            {
                _viewModel.MoveLayer(drag.Layer, drag.Slot);
            }
        }

        /// <summary>Every displaced row returns to rest. On a commit the shifts snap back
        /// at once, as the move itself re-lays the rows; on a cancel they slide back
        /// behind the fading ghost.</summary>
        private static void ClearRowShifts(LayerDragSession drag, bool animate)
        {
            foreach (var row in drag.Rows)
            {
                if (row?.RenderTransform is not TranslateTransform transform)
                {
                    continue;
                }
                // FillBehavior.Stop lets the animation drop off when it ends, so Y falls back to
                // its base value of 0 instead of holding the final animated value.
                if (animate && Math.Abs(transform.Y) > 0.5)
                {
                    transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                        transform.Y, 0, RowShiftDuration)
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop
                    });
                }
                else
                {
                    // The animation must be removed first; an animated value (held at its end by
                    // AnimateRowShift) would otherwise override the local Y = 0.
                    transform.BeginAnimation(TranslateTransform.YProperty, null);
                    transform.Y = 0;
                }
            }
        }

        private static void AutoScroll(LayerDragSession drag, Point pointer)
        {
            if (drag.Scroller is not { } scroller)
            {
                return;
            }
            // A 24 px band at each edge scrolls 18 px per mouse move, so scrolling only continues
            // while the pointer keeps moving.
            if (pointer.Y < 24)
            {
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset - 18);
            }
            else if (pointer.Y > scroller.ViewportHeight - 24)
            {
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + 18);
            }
        }

        /// <summary>The ghost is a one-shot snapshot of the pressed row's rendering, so it
        /// can't drift from the theme it's cloning. The drop shadow is the "grabbed"
        /// affordance on top of it.</summary>
        private static FrameworkElement CreateGhost(ListBoxItem container, double width, double height)
        {
            var image = new Image
            {
                Source = SnapshotRow(container, width, height),
                Width = width,
                Height = height,
                Stretch = Stretch.Fill
            };
            image.Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.45,
                Color = Colors.Black
            };
            return image;
        }

        /// <summary>Renders the container through a VisualBrush with its true device DPI,
        /// so the ghost stays crisp on 4K / scaled displays instead of being upscaled.</summary>
        private static RenderTargetBitmap SnapshotRow(ListBoxItem container, double width, double height)
        {
            var dpi = VisualTreeHelper.GetDpi(container);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                var brush = new VisualBrush(container)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };
                context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
            }
            // Pixel size is DIP size times the display scale, e.g. 240 × 32 at 150 % gives 360 ×
            // 48 pixels at 144 DPI. Each side is kept at least 1 pixel.
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Round(width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Round(height * dpi.DpiScaleY)),
                96d * dpi.DpiScaleX,
                96d * dpi.DpiScaleY,
                PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private void RetireGhost(FrameworkElement ghost, bool fade)
        {
            if (!fade)
            {
                DragOverlay.Children.Remove(ghost);
                return;
            }
            var animation = new DoubleAnimation(1, 0, RowShiftDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The ghost leaves the overlay only once the fade completes, so it stays visible for
            // the whole fade.
            animation.Completed += (_, _) => DragOverlay.Children.Remove(ghost);
            ghost.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>The first ScrollViewer in the visual tree below <paramref name="root"/>
        /// (the list's template part), used to auto-scroll while dragging.</summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv)
            {
                return sv;
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                if (FindScrollViewer(VisualTreeHelper.GetChild(root, i)) is { } found)
                {
                    return found;
                }
            }
            return null;
        }

        private static bool IsInsideButton(DependencyObject? source)
        {
            source = ToVisual(source);
            // The walk stops at the row container, so only buttons inside the pressed row count.
            while (source != null && source is not ListBoxItem)
            {
                if (source is ButtonBase)
                {
                    return true;
                }
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>Document content (e.g. a Run inside a TextBlock) is not Visual/Visual3D.
        /// Resolve its logical parent so the ancestor walks (row lookup, button check)
        /// work for elements hosted inside it.</summary>
        private static DependencyObject? ToVisual(DependencyObject? source)
        {
            while (source != null && source is not Visual and not System.Windows.Media.Media3D.Visual3D)
            {
                source = source is FrameworkContentElement contentElement
                    ? LogicalTreeHelper.GetParent(contentElement)
                    : null;
            }
            return source;
        }

        private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateResponsiveLayout();
        }

        private void ZoomInClick(object sender, RoutedEventArgs e)
        {
            DesignCanvas.ZoomIn();
        }

        private void ZoomOutClick(object sender, RoutedEventArgs e)
        {
            DesignCanvas.ZoomOut();
        }

        private void ResetCanvasZoomClick(object sender, RoutedEventArgs e)
        {
            DesignCanvas.ResetView();
        }

        private void OnFilesCardVisibilityChanged(
            object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateResponsiveLayout();
        }

        private void OnWorkScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only extent or viewport changes affect the layout; plain scrolling does not.
            if (e.ExtentHeightChange != 0
                || e.ExtentWidthChange != 0
                || e.ViewportHeightChange != 0
                || e.ViewportWidthChange != 0)
            {
                UpdateResponsiveLayout();
            }
        }

        private void UpdateResponsiveLayout()
        {
            if (Workspace == null || WorkScroll == null)
            {
                return;
            }

            if (ActualWidth < NarrowBreakpoint)
            {
                // Below-breakpoint arrangement: rails restacked under the canvas, their own
                // scroll bars off. Column ORDER is unchanged: Layers | Canvas | Properties.
                Workspace.Height = double.NaN;
                LeftRail.MinHeight = 0;
                RightRail.MinHeight = 0;

                // The tone rail drops its height budget in the stacked arrangement.
                ToneRail.RailHeightBudget = null;

                StageRow.Height = GridLength.Auto;
                CanvasCard.Height = StackedCanvasHeight;
                // The Layers card takes a fixed height, uncapped by any viewport.
                LayersCard.MaxHeight = double.PositiveInfinity;
                LayersCard.Height = StackedLayersHeight;

                LeftRailScroll.Margin = new Thickness(0, 16, 0, 0);
                LeftRailScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // With its scroll bar disabled the rail can no longer be scrolled by the user, so
                // any offset left from the wide layout is reset to the top.
                LeftRailScroll.ScrollToVerticalOffset(0);

                // Only the first column keeps width (star), and every card spans all five columns,
                // so each stacked card gets the full width.
                LayersColumn.Width = new GridLength(1, GridUnitType.Star);
                CanvasLeadColumn.Width = new GridLength(0);
                CanvasColumn.Width = new GridLength(0);
                PropsLeadColumn.Width = new GridLength(0);
                PropsColumn.Width = new GridLength(0);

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

            // Wide arrangement: the original side-by-side columns, with the rails lifted
            // to fill the viewport height only when the viewport is tall enough.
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

            // The canvas returns to its own column.
            Grid.SetColumn(CanvasCard, 2);
            Grid.SetColumnSpan(CanvasCard, 1);

            // The rails return to their docked columns; the stacked-layout row assignment
            // must be undone as well.
            Grid.SetColumn(LeftRailScroll, 0);
            Grid.SetColumnSpan(LeftRailScroll, 1);
            Grid.SetRow(LeftRailScroll, 0);

            Grid.SetColumn(RightRailScroll, 4);
            Grid.SetColumnSpan(RightRailScroll, 1);
            Grid.SetRow(RightRailScroll, 0);

            // Fill-the-viewport, stretch-only: with a small viewport the work area keeps
            // content height and scrolls.
            var viewport = WorkScroll.ViewportHeight;
            Workspace.Height = viewport > MinimumViewportForStretch ? viewport - 2 : double.NaN;
            LeftRail.MinHeight = LeftRailScroll.ViewportHeight > MinimumViewportForStretch
                ? LeftRailScroll.ViewportHeight
                : 0;

            // The Layers card may grow to the left rail's viewport, less the Files card's
            // current height when it is shown.
            var filesGateHeight = FilesCardGate.Visibility == Visibility.Visible
                ? FilesCardGate.ActualHeight
                : 0;
            // Never below the stacked height, e.g. viewport 600 with a 250 px Files card gives
            // 350, but viewport 400 with the same card gives 150, which is raised to 260.
            LayersCard.MaxHeight = Math.Max(
                StackedLayersHeight, LeftRailScroll.ViewportHeight - filesGateHeight);

            RightRail.MinHeight = RightRailScroll.ViewportHeight > MinimumViewportForStretch
                ? RightRailScroll.ViewportHeight
                : 0;

            // The tone rail takes the space left in the right rail after the Properties
            // card and its own margin and chrome.
            if (RightRailScroll.ViewportHeight > MinimumViewportForStretch
                && ToneCard.ActualHeight > 0)
            {
                var toneChrome = ToneCard.Padding.Top + ToneCard.Padding.Bottom
                               + ToneCard.BorderThickness.Top + ToneCard.BorderThickness.Bottom;
                // Example: a 700 px viewport, a 300 px Properties card, the 16 px top margin and 4
                // px of padding plus border leave a 380 px budget.
                ToneRail.RailHeightBudget =
                    RightRailScroll.ViewportHeight - PropsCard.ActualHeight
                    - ToneCard.Margin.Top - toneChrome;
            }
            else
            {
                ToneRail.RailHeightBudget = null;
            }
        }

        /// <summary>
        /// One session per drag. Everything is fixed at drag start except Slot, and Rows indices
        /// match item indices at that moment.
        /// </summary>
        private sealed class LayerDragSession
        {
            public required DesignLayerViewModel Layer { get; init; }

            public required ListBoxItem Container { get; init; }

            public required FrameworkElement Ghost { get; init; }

            public required Vector OverlayOffset { get; init; }

            public required ListBoxItem?[] Rows { get; init; }

            public required double RowHeight { get; init; }

            public required int From { get; init; }

            public required Vector Grab { get; init; }

            public required ScrollViewer? Scroller { get; init; }

            /// <summary>
            /// -1 until the first update, then 0 to Rows.Length.
            /// </summary>
            public int Slot { get; set; }
        }
    }
}
