using System.Windows;
using System.Windows.Media;

namespace DiscImageStudio;

/// <summary>
/// Resolves theme tokens at call time so visuals built in C# follow the
/// current theme's resources.
/// </summary>
internal static class ThemeValues
{
    /// <summary>Current theme's colour for a token (either a Color or
    /// SolidColorBrush value under the key), else the fallback.</summary>
    public static Color Color(string key, Color fallback)
    {
        // With no running Application, or no resource under the key, the value is null and the
        // fallback is returned.
        var value = Application.Current?.TryFindResource(key);
        // Only a Color or SolidColorBrush is read. Gradient and other brushes fall through to the
        // fallback.
        return value switch
        {
            Color color => color,
            SolidColorBrush brush => brush.Color,
            _ => fallback,
        };
    }

    /// <summary>Current theme's Brush under the token, else the fallback.</summary>
    public static Brush Brush(string key, Brush fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>Current theme's double under the token, else the fallback.</summary>
    public static double Double(string key, double fallback)
        => Application.Current?.TryFindResource(key) is double value ? value : fallback;

    /// <summary>Colour with a new alpha channel — token colours stay theme-correct.</summary>
    public static Color WithAlpha(Color color, byte alpha)
        => System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B);
}
