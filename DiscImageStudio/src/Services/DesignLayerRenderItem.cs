using System.Windows.Media.Imaging;

namespace DiscImageStudio.Services;

/// <summary>
/// One visible layer, captured on the UI thread so the composite can be drawn on another thread;
/// the image is frozen. Sizes and offsets are in millimetres from the disc centre, Y downward.
/// </summary>
public sealed record DesignLayerRenderItem(
    BitmapSource Image,
    double BaseWidthMm,
    double BaseHeightMm,
    double TranslateXMm,
    double TranslateYMm,
    double RotationDeg,
    double Scale);
