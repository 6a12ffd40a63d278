using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls;

/// <summary>
/// A wrap panel that centers every row it breaks, the last, partial row included. <see cref="WrapPanel"/>
/// packs children from the start of the arrange axis, so a final row of 9 items beneath rows of 10 is left-aligned; this
/// arranges each row centered within the available width.
///
/// <para>The row breaks are the same wrap-on-overflow decision <see cref="WrapPanel"/> makes (a row never exceeds the
/// available width), so with a fixed item order the set of full rows is identical to a plain <see cref="WrapPanel"/>.
/// Orientation is fixed to Horizontal; children contribute their desired size as-is.</para>
/// </summary>
public class CenteringWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double rowWidth = 0, rowHeight = 0, maxRowWidth = 0, totalHeight = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Children are measured unconstrained so each reports its natural width; the row-break
            // test below compares those widths against the available width.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size desired = child.DesiredSize;
            // The rowWidth > 0 guard keeps a child wider than the panel on its own row instead of
            // producing an empty row before it.
            if (rowWidth > 0 && rowWidth + desired.Width > availableSize.Width) // would exceed width — start a new row (WrapPanel's rule)
            {
                maxRowWidth = Math.Max(maxRowWidth, rowWidth);
                totalHeight += rowHeight;
                rowWidth = rowHeight = 0;
            }
            rowWidth += desired.Width;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        maxRowWidth = Math.Max(maxRowWidth, rowWidth);
        totalHeight += rowHeight;
        // With infinite width the panel reports its widest row; otherwise it is clamped, so an
        // oversized lone child never makes the panel ask for more than it was offered.
        return new Size(double.IsPositiveInfinity(availableSize.Width) ? maxRowWidth : Math.Min(maxRowWidth, availableSize.Width), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var row = new List<(UIElement Child, Size Desired)>();
        double rowWidth = 0, rowHeight = 0, top = 0;
        foreach (UIElement child in InternalChildren)
        {
            Size desired = child.DesiredSize;
            // This must repeat the measure pass's break test exactly, or arranged rows would
            // differ from the measured height.
            if (rowWidth > 0 && rowWidth + desired.Width > finalSize.Width)
            {
                top = ArrangeRow(row, rowWidth, rowHeight, top, finalSize.Width);
                rowWidth = rowHeight = 0;
            }
            row.Add((child, desired));
            rowWidth += desired.Width;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        // The last row is flushed here, since the loop only arranges a row when the next child
        // overflows it; with no children this arranges nothing and leaves top at 0.
        ArrangeRow(row, rowWidth, rowHeight, top, finalSize.Width);
        return finalSize;
    }

    /// <summary>Arranges the buffered row centered within <paramref name="width"/>, clears the buffer, and returns the next row's top.</summary>
    private static double ArrangeRow(List<(UIElement Child, Size Desired)> row, double rowWidth, double rowHeight, double top, double width)
    {
        // Example: width 500 and rowWidth 420 give x = 40; a row wider than the panel starts at 0
        // rather than a negative offset.
        double x = Math.Max(0, (width - rowWidth) / 2);
        foreach ((UIElement child, Size desired) in row)
        {
            child.Arrange(new Rect(x, top, desired.Width, desired.Height));
            x += desired.Width;
        }
        // The same list is reused for every row, so it must be emptied before the caller buffers
        // the next one.
        row.Clear();
        return top + rowHeight;
    }
}
