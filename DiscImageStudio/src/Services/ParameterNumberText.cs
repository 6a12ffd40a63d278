using System;
using System.Globalization;

namespace DiscImageStudio.Services;

/// <summary>
/// Formats floating-point parameter values: with round-trip precision for input
/// controls, and compactly for summaries.
/// </summary>
internal static class ParameterNumberText
{
    /// <summary>
    /// "R" text parses back to the same double.
    /// </summary>
    internal static string ForInput(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    internal static string ForSummary(double value, int decimalPlaces = 6)
    {
        if (decimalPlaces is < 0 or > 15)
            throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
        string format = decimalPlaces == 0 ? "0" : "0." + new string('#', decimalPlaces);
        string text = value.ToString(format, CultureInfo.InvariantCulture);
        // A small negative value such as -0.0000001 formats as "-0" at 6 places; G6 prints it as
        // "-1E-07" instead. Negative zero compares equal to 0 and prints "0".
        if (text is "0" or "-0")
        {
            // Do not print a tiny non-zero value as zero.
            return value == 0 ? "0" : value.ToString("G6", CultureInfo.InvariantCulture);
        }
        return text;
    }
}
