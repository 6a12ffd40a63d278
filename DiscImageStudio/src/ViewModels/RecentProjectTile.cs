using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// One recent project on Home, shown by RecentProjectCard: the texts are fixed when the tile is
/// created, so Home recreates its tiles when the language changes.
/// </summary>
public sealed partial class RecentProjectTile : ObservableObject
{
    private RecentProjectTile(RecentProjectEntry entry, string title, string familyLabel, string locationText, ImageSource? thumbnailSource)
    {
        Entry = entry;
        Title = title;
        FamilyLabel = familyLabel;
        LocationText = locationText;
        ThumbnailSource = thumbnailSource;
    }

    public RecentProjectEntry Entry { get; }

    public string Title { get; }

    public string FamilyLabel { get; }

    /// <summary>The folder the project file is in.</summary>
    public string LocationText { get; }

    public ImageSource? ThumbnailSource { get; }

    /// <summary>True while the project is being opened from this tile.</summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>A blank name shows the file name; the family labels are the ones Home's template tiles use.</summary>
    public static RecentProjectTile Create(RecentProjectEntry entry)
    {
        var title = string.IsNullOrWhiteSpace(entry.Name) ? Path.GetFileNameWithoutExtension(entry.ProjectPath) : entry.Name;
        var familyLabel = entry.Family switch
        {
            OpticalDiscFamily.Dvd => "DVD",
            OpticalDiscFamily.BluRay => L.T("蓝光"),
            _ => "CD",
        };
        var location = Path.GetDirectoryName(entry.ProjectPath) ?? entry.ProjectPath;
        return new RecentProjectTile(entry, title, familyLabel, location, DecodeThumbnail(entry.ThumbnailPngBase64));
    }

    /// <summary>
    /// The project's stored PNG thumbnail; none, or one that does not decode, shows the bare disc.
    /// </summary>
    private static BitmapSource? DecodeThumbnail(string? pngBase64)
    {
        if (string.IsNullOrEmpty(pngBase64))
            return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(pngBase64));
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad reads the whole stream before EndInit returns, so the stream can be closed.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.DecodePixelWidth = ProjectDocument.ThumbnailDecodeSize;
            decoded.StreamSource = stream;
            decoded.EndInit();
            decoded.Freeze();
            return decoded;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
