using System.IO;
using System.Text.Json;

namespace DiscImageStudio.Services;

/// <summary>
/// The preset ids the project dialog's "最近" panel lists, newest first, kept in
/// recent-templates.json beside the settings.
/// </summary>
public sealed class RecentTemplateStore
{
    private const int MaxEntries = 8;

    private readonly string _path = Path.Combine(AppSettingsStore.DataDirectory, "recent-templates.json");

    /// <summary>A missing, unreadable or broken file gives an empty list.</summary>
    public IReadOnlyList<string> Load()
    {
        List<string>? ids = null;
        try
        {
            if (File.Exists(_path))
                ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            ids = null;
        }

        return (ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Take(MaxEntries).ToList();
    }

    /// <summary>Moves the preset to the top of the list.</summary>
    public void Record(string presetId)
        => Write([presetId, .. Load().Where(id => id != presetId)]);

    public void Remove(string presetId)
        => Write(Load().Where(id => id != presetId).ToList());

    /// <summary>
    /// The list is a convenience: a file that cannot be written keeps the old list and raises
    /// nothing, so confirming the dialog or deleting a preset never fails because of it.
    /// </summary>
    private void Write(List<string> ids)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(ids.Take(MaxEntries)));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
