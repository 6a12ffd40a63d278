// Stand-in for the Lucide pack of MahApps.Metro.IconPacks (PackIconLucide, PackIconLucideKind),
// which the package registry does not serve. It offers only the surface the app uses: the XAML
// namespace, the icon kinds the app names and a control that draws the selected glyph.
// Glyph geometry is taken from the npm package lucide-static 1.87.0, converted from its SVG
// circles, rects and paths to WPF path markup, under its ISC licence:
//   Copyright (c) 2026 Lucide Icons and Contributors
//   Permission to use, copy, modify, and/or distribute this software for any purpose with or
//   without fee is hereby granted, provided that the above copyright notice and this permission
//   notice appear in all copies.
//   THE SOFTWARE IS PROVIDED "AS IS" AND THE AUTHOR DISCLAIMS ALL WARRANTIES WITH REGARD TO THIS
//   SOFTWARE INCLUDING ALL IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS. IN NO EVENT SHALL THE
//   AUTHOR BE LIABLE FOR ANY SPECIAL, DIRECT, INDIRECT, OR CONSEQUENTIAL DAMAGES OR ANY DAMAGES
//   WHATSOEVER RESULTING FROM LOSS OF USE, DATA OR PROFITS, WHETHER IN AN ACTION OF CONTRACT,
//   NEGLIGENCE OR OTHER TORTIOUS ACTION, ARISING OUT OF OR IN CONNECTION WITH THE USE OR
//   PERFORMANCE OF THIS SOFTWARE.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks;

/// <summary>The Lucide glyphs the app names; None draws nothing.</summary>
public enum PackIconLucideKind
{
    None = 0,
    CircleCheck,
    CircleDashed,
    Disc,
    Disc2,
    Disc3,
    DiscAlbum,
    FilePlus,
    GitBranch,
    LoaderCircle,
    TriangleAlert,
}

/// <summary>
/// Draws the glyph selected by <see cref="Kind"/> as a stroked path on Lucide's 24 × 24 grid
/// (stroke 2, round caps and joins), scaled to the control's size, in its Foreground.
/// </summary>
public class PackIconLucide : Control
{
    private const string Circle10 = "M2 12a10 10 0 1 0 20 0a10 10 0 1 0-20 0z";

    private static readonly Dictionary<PackIconLucideKind, Geometry> Glyphs = new()
    {
        [PackIconLucideKind.CircleCheck] = Parse(Circle10 + "M16 9l-5.5 5.5L8 12"),
        [PackIconLucideKind.CircleDashed] = Parse("M10.1 2.182a10 10 0 0 1 3.8 0M13.9 21.818a10 10 0 0 1-3.8 0"
            + "M17.609 3.721a10 10 0 0 1 2.69 2.7M2.182 13.9a10 10 0 0 1 0-3.8M20.279 17.609a10 10 0 0 1-2.7 2.69"
            + "M21.818 10.1a10 10 0 0 1 0 3.8M3.721 6.391a10 10 0 0 1 2.7-2.69M6.391 20.279a10 10 0 0 1-2.69-2.7"),
        [PackIconLucideKind.Disc] = Parse(Circle10 + "M10 12a2 2 0 1 0 4 0a2 2 0 1 0-4 0z"),
        [PackIconLucideKind.Disc2] = Parse(Circle10 + "M8 12a4 4 0 1 0 8 0a4 4 0 1 0-8 0zM12 12h.01"),
        [PackIconLucideKind.Disc3] = Parse(Circle10 + "M6 12c0-1.7.7-3.2 1.8-4.2M10 12a2 2 0 1 0 4 0a2 2 0 1 0-4 0z"
            + "M18 12c0 1.7-.7 3.2-1.8 4.2"),
        [PackIconLucideKind.DiscAlbum] = Parse("M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z"
            + "M7 12a5 5 0 1 0 10 0a5 5 0 1 0-10 0zM12 12h.01"),
        [PackIconLucideKind.FilePlus] = Parse("M6 22a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h8a2.4 2.4 0 0 1 1.704.706l3.588 3.588"
            + "A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1-2 2zM14 2v5a1 1 0 0 0 1 1h5M9 15h6M12 18v-6"),
        [PackIconLucideKind.GitBranch] = Parse("M15 6a9 9 0 0 0-9 9V3M15 6a3 3 0 1 0 6 0a3 3 0 1 0-6 0z"
            + "M3 18a3 3 0 1 0 6 0a3 3 0 1 0-6 0z"),
        [PackIconLucideKind.LoaderCircle] = Parse("M21 12a9 9 0 1 1-6.219-8.56"),
        [PackIconLucideKind.TriangleAlert] = Parse("M21.73 18l-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3"
            + "M12 9v4M12 17h.01"),
    };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind),
        typeof(PackIconLucideKind),
        typeof(PackIconLucide),
        new FrameworkPropertyMetadata(PackIconLucideKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIconLucide()
    {
        // An icon is decoration: it never takes keyboard focus.
        FocusableProperty.OverrideMetadata(typeof(PackIconLucide), new FrameworkPropertyMetadata(false));
    }

    public PackIconLucideKind Kind
    {
        get => (PackIconLucideKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Without a set size the icon takes Lucide's 24 × 24, or less if less is offered.</summary>
    protected override Size MeasureOverride(Size constraint)
        => new(Math.Min(24, constraint.Width), Math.Min(24, constraint.Height));

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Foreground is inherited without AffectsRender, so a theme change must repaint here.
        if (e.Property == ForegroundProperty)
            InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0 || Foreground is null || !Glyphs.TryGetValue(Kind, out Geometry? glyph))
            return;

        // The glyph is centred and scaled from the 24-unit grid; the pen scales with it, so the
        // stroke stays 2 grid units wide at any size.
        double scale = size / 24;
        drawingContext.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(null, new Pen(Foreground, 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        }, glyph);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Geometry Parse(string markup)
    {
        Geometry geometry = Geometry.Parse(markup);
        geometry.Freeze();
        return geometry;
    }
}
