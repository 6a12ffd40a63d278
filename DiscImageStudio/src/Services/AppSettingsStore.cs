using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Services;

/// <summary>
/// User settings restored at start. The defaults are set explicitly because default(AppTheme) is
/// Dark, not System.
/// </summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; } = AppTheme.System;
    public string Language { get; set; } = "system";
    /// <summary>Null or blank uses the default cache folder (see TempFiles).</summary>
    public string? CacheDirectory { get; set; }
}

/// <summary>
/// Reads and writes settings.json in the user's application-data folder.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Per-user folder for settings and user presets.</summary>
    internal static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DiscImageStudio");

    private readonly string _path = Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// A missing, unreadable or broken file gives the defaults, so a bad file never stops the
    /// program from starting; a theme number outside the enum also falls back to System.
    /// </summary>
    public AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(_path))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            settings = null;
        }

        settings ??= new AppSettings();
        if (!Enum.IsDefined(settings.Theme))
            settings.Theme = AppTheme.System;
        settings.Language = string.IsNullOrWhiteSpace(settings.Language) ? "system" : settings.Language;
        return settings;
    }

    /// <summary>
    /// Written to a temporary file first and then moved over the old one, so an interrupted write
    /// leaves the previous settings intact. Throws IOException or UnauthorizedAccessException.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporary, _path, overwrite: true);
    }
}
