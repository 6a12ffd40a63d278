/*
 * Reads theme values from application resources by key. Each helper returns the given fallback
 * when there is no Application, the key is missing, or the resource has the wrong type.
 */
using System.Windows;
using System.Windows.Media;

namespace DiscImageStudio.Controls;

internal static class ThemeValues
{
    /// <summary>
    /// Accepts a Color resource or a SolidColorBrush, whose Color is used. Any other brush type
    /// yields the fallback.
    /// </summary>
    public static Color Color(string key, Color fallback)
        => Application.Current?.TryFindResource(key) is Color color
            ? color
            : Application.Current?.TryFindResource(key) is SolidColorBrush brush
                ? brush.Color
                : fallback;

    public static Brush Brush(string key, Brush fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? fallback;

    public static double Double(string key, double fallback)
        => Application.Current?.TryFindResource(key) is double value ? value : fallback;

    /// <summary>
    /// Keeps the RGB channels and replaces only alpha. For example, (255,10,20,30) with alpha 128
    /// gives (128,10,20,30).
    /// </summary>
    public static Color WithAlpha(Color color, byte alpha)
        => System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B);

}
