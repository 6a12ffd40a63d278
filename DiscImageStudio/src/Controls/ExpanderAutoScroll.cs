/*
 * Setting Enabled to true on an Expander subscribes a shared static handler to Expanded, and false
 * removes it; on any other element the value is stored but does nothing. The scroll is queued at
 * Loaded dispatcher priority so the expanded content is laid out before offsets are measured.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiscImageStudio.Controls;

/// <summary>
/// Attached behavior that scrolls the nearest enclosing ScrollViewer so a just-expanded
/// Expander's header lands near the top of the viewport.
/// </summary>
public static class ExpanderAutoScroll
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ExpanderAutoScroll),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject target)
    {
        return (bool)target.GetValue(EnabledProperty);
    }

    public static void SetEnabled(DependencyObject target, bool value)
    {
        target.SetValue(EnabledProperty, value);
    }

    private static void OnEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not Expander expander)
            return;

        if ((bool)e.NewValue)
        {
            // Change callbacks run only when the value actually changes, so setting true twice
            // doesn't subscribe twice.
            expander.Expanded += OnExpanded;
        }
        else
        {
            expander.Expanded -= OnExpanded;
        }
    }

    private static void OnExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles, so an Expander nested inside this one raises it here too; only this
        // one's own expansion scrolls.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        var expander = (Expander)sender;
        // Deferring lets the newly shown content be measured first; scrolling at once would use
        // pre-expansion positions.
        _ = expander.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The Expander may have collapsed again before the queued work runs; then nothing
            // scrolls.
            if (!expander.IsExpanded) return;
            expander.UpdateLayout();
            var scroller = FindAncestorScrollViewer(expander);
            // No enclosing ScrollViewer, or content that already fits, means there is nothing to
            // scroll.
            if (scroller is null || scroller.ScrollableHeight <= 0) return;
            var position = expander.TransformToVisual(scroller).Transform(new Point(0, 0));
            // The header's position relative to the viewport plus the current offset gives its
            // position in the content; e.g. 120 below the viewport top at offset 300 gives 420,
            // scrolled to 416 to leave a 4-unit margin, and Math.Max keeps the offset from going
            // below zero.
            var target = position.Y + scroller.VerticalOffset;
            scroller.ScrollToVerticalOffset(Math.Max(0, target - 4));
        }));
    }

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject start)
    {
        // The walk starts at the given element itself and climbs visual parents until one is a
        // ScrollViewer.
        for (var node = start; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ScrollViewer viewer) return viewer;
        }
        return null;
    }
}
