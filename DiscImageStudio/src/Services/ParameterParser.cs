using System;
using System.Globalization;
using DiscImageStudio.Localization;

namespace DiscImageStudio.Services;

/// <summary>
/// Parses parameter text typed by the user, invariant culture first and then the current culture;
/// the parsing twin of <see cref="ParameterNumberText"/>. Text that does not parse throws
/// FormatException naming the field.
/// </summary>
internal static class ParameterParser
{
    /// <summary>
    /// 半径文本 → mm 数；只认大于零的有限数。
    /// </summary>
    internal static double? TryParseMm(string raw)
        => (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
           && double.IsFinite(value) && value > 0d
            ? value
            : null;

    internal static double ParsePositiveDouble(string raw, string field) => TryParseMm(raw) ?? throw new FormatException(L.F($"{field}不是有效数字。"));

    /// <summary>Sector counts: a whole number greater than zero.</summary>
    internal static long ParsePositiveLong(string raw, string field)
        => (long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            || long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
           && value > 0
            ? value
            : throw new FormatException(L.F($"{field}不是有效数字。"));

    /// <summary>
    /// Unlike TryParseMm this accepts zero and negative values, because pitch coefficients can be
    /// signed; NaN and infinity are still rejected.
    /// </summary>
    internal static double ParseDouble(string raw, string field)
    {
        if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            return double.IsFinite(value) ? value : throw new FormatException(L.F($"{field}不是有效数字。"));
        }

        throw new FormatException(L.F($"{field}不是有效数字。"));
    }
}
