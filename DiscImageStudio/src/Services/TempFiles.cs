using System.IO;

namespace DiscImageStudio.Services;

/// <summary>
/// The folder for generated working files (composites, thumbnails, previews): the cache directory
/// from the settings, or a folder in the user's local application data.
/// </summary>
public static class TempFiles
{
    private static readonly string DefaultCacheDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscImageStudio", "Cache");

    private static string _cacheDirectory = DefaultCacheDirectory;

    /// <summary>
    /// A blank value selects the default folder. A folder that cannot be created returns false and
    /// leaves the current folder in use.
    /// </summary>
    public static bool TryConfigureCacheDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            _cacheDirectory = DefaultCacheDirectory;
            return true;
        }

        try
        {
            string fullPath = Path.GetFullPath(directory.Trim());
            Directory.CreateDirectory(fullPath);
            _cacheDirectory = fullPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>The folder is created on demand, since it may have been removed while running.</summary>
    public static string GetCacheFilePath(string fileName)
    {
        Directory.CreateDirectory(_cacheDirectory);
        return Path.Combine(_cacheDirectory, fileName);
    }
}
