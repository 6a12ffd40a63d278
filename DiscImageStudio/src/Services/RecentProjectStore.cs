using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiscImageStudio.Core;

namespace DiscImageStudio.Services;

/// <summary>
/// One recently opened or saved project, as Home shows it. A record, so two entries with the same
/// values are equal (Home reuses a tile by its entry).
/// </summary>
public sealed record RecentProjectEntry(
    string ProjectPath,
    string Name,
    OpticalDiscFamily Family,
    string? ThumbnailPngBase64 = null);

/// <summary>
/// The recent-project list, newest first with one entry per project file, kept in
/// recent-projects.json beside the settings.
/// </summary>
public sealed class RecentProjectStore
{
    private const int MaxEntries = 12;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path = Path.Combine(AppSettingsStore.DataDirectory, "recent-projects.json");

    /// <summary>
    /// A missing, unreadable or broken file gives an empty list. Entries without a path and
    /// repeats of a path already listed are dropped, so the list never holds two equal entries.
    /// </summary>
    public IReadOnlyList<RecentProjectEntry> Load()
    {
        List<RecentProjectEntry>? entries = null;
        try
        {
            if (File.Exists(_path))
                entries = JsonSerializer.Deserialize<List<RecentProjectEntry>>(File.ReadAllText(_path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            entries = null;
        }

        return (entries ?? [])
            .Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.ProjectPath))
            .DistinctBy(entry => entry.ProjectPath, StringComparer.OrdinalIgnoreCase)
            .Take(MaxEntries)
            .ToList();
    }

    /// <summary>
    /// Puts the project at the top after it was opened or saved, replacing its older entry.
    /// </summary>
    public void Add(RecentProjectEntry entry)
        => Write([entry, .. Load().Where(e => !SamePath(e.ProjectPath, entry.ProjectPath))]);

    public void Remove(string projectPath)
        => Write(Load().Where(e => !SamePath(e.ProjectPath, projectPath)).ToList());

    public void Clear() => Write([]);

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The list is a convenience: a file that cannot be written leaves the old list and raises
    /// nothing, so opening or saving a project never fails because of it.
    /// </summary>
    private void Write(List<RecentProjectEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(entries.Take(MaxEntries), JsonOptions));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
