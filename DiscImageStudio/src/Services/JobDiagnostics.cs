using DiscImageStudio.Localization;

namespace DiscImageStudio.Services;

/// <summary>Formats failures for the job log.</summary>
public static class JobDiagnostics
{
    /// <summary>
    /// One timestamped line, "[HH:mm:ss] title：message", with the message localized; a blank line
    /// after it sets the entry apart when asked.
    /// </summary>
    public static string FormatLog(string title, Exception ex, bool blankLine = false)
    {
        ArgumentNullException.ThrowIfNull(ex);
        string line = L.F($"[{DateTime.Now:HH:mm:ss}] {title}：{L.Error(ex)}\n");
        return blankLine ? line + "\n" : line;
    }
}
