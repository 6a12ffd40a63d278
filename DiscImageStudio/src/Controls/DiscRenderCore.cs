/*
 * Static helpers paint a disc preview onto a WPF DrawingContext: a filled body with a hub, a
 * content ring between two radii, one-pixel guide circles, an origin cross, plus builders for text
 * and closed figures. Every brush and the typeface are read from DiscTheme at draw time. Layering
 * follows call order, so later calls paint over earlier ones.
 */
using System.Windows;
using System.Windows.Media;

namespace DiscImageStudio.Controls;

internal static class DiscRenderCore
{
    public static void DrawDiscBody(DrawingContext context, Point center, double discRadius, double hubRadius)
    {
        // The hub is drawn second so it covers the body's centre; swapping these two calls would
        // hide the hub.
        context.DrawEllipse(DiscTheme.DiscBody, null, center, discRadius, discRadius);
        context.DrawEllipse(DiscTheme.Hub, null, center, hubRadius, hubRadius);
    }

    public static void DrawContentRing(DrawingContext context, Point center, double innerRadius, double outerRadius)
    {
        // An empty or inverted ring draws nothing, e.g. inner 40 and outer 40 returns at once.
        if (outerRadius <= innerRadius) return;
        // EvenOdd turns the inner circle into a hole: points inside both circles are crossed twice
        // and stay unfilled, so only the band between the radii gets the Ring brush.
        var ring = new PathGeometry { FillRule = FillRule.EvenOdd };
        ring.Figures.Add(CircleFigure(center, outerRadius));
        ring.Figures.Add(CircleFigure(center, innerRadius));
        context.DrawGeometry(DiscTheme.Ring, null, ring);
    }

    public static void DrawGuideCircles(DrawingContext context, Point center, double discRadius, double outerRadius, double innerRadius)
    {
        var pen = new Pen(DiscTheme.Guide, 1);
        context.DrawEllipse(null, pen, center, discRadius, discRadius);
        context.DrawEllipse(null, pen, center, outerRadius, outerRadius);
        // A zero or negative inner radius skips the third circle.
        if (innerRadius > 0)
            context.DrawEllipse(null, pen, center, innerRadius, innerRadius);
    }

    public static void DrawOriginCross(DrawingContext context, Point center, double arm)
    {
        var pen = new Pen(DiscTheme.Guide, 1);
        context.DrawLine(pen, new Point(center.X - arm, center.Y), new Point(center.X + arm, center.Y));
        context.DrawLine(pen, new Point(center.X, center.Y - arm), new Point(center.X, center.Y + arm));
    }

    public static FormattedText CreateText(string text, double size, Brush brush, double pixelsPerDip)
    {
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            DiscTheme.Typeface, size, brush, pixelsPerDip);
    }

    public static PathFigure CircleFigure(Point center, double radius)
    {
        // A single ArcSegment can't trace a full circle because its start and end would coincide,
        // so two half arcs are joined; e.g. centre (100,100), radius 50 runs from (50,100) to
        // (150,100) and back.
        var start = new Point(center.X - radius, center.Y);
        var end = new Point(center.X + radius, center.Y);
        var size = new Size(radius, radius);
        return new PathFigure
        {
            StartPoint = start,
            IsClosed = true,
            Segments =
            {
                new ArcSegment(end, size, 0, true, SweepDirection.Clockwise, false),
                new ArcSegment(start, size, 0, true, SweepDirection.Clockwise, false)
            }
        };
    }

    /// <summary>
    /// IsClosed supplies the fourth edge from the bottom-left corner back to the top-left start.
    /// </summary>
    public static PathFigure RectangleFigure(Rect rect)
    {
        return new PathFigure
        {
            StartPoint = new Point(rect.Left, rect.Top),
            IsClosed = true,
            Segments =
            {
                new LineSegment(new Point(rect.Right, rect.Top), true),
                new LineSegment(new Point(rect.Right, rect.Bottom), true),
                new LineSegment(new Point(rect.Left, rect.Bottom), true)
            }
        };
    }
}
