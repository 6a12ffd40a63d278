using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Services;
using System.Windows.Media.Imaging;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// A single image layer on the disc label design surface. Holds display and
/// transform state (position, rotation, scale) and seeds its rendered size
/// from the disc's content area on first load.
/// </summary>
public partial class DesignLayerViewModel : ObservableObject
{
    public string Id { get; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _imagePath = string.Empty;

    public BitmapSource? Image { get; private set; }
    public BitmapSource? Thumbnail { get; private set; }

    /// <summary>Natural (100%) rendered width in mm on the current disc.</summary>
    public double BaseWidthMm { get; private set; }

    /// <summary>Natural (100%) rendered height in mm on the current disc.</summary>
    public double BaseHeightMm { get; private set; }

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private double _translateXMm;

    [ObservableProperty]
    private double _translateYMm;

    [ObservableProperty]
    private double _rotationDeg;

    [ObservableProperty]
    private double _scale = 1.0;

    /// <summary>Percent display of <see cref="Scale"/>.</summary>
    public double ScalePercent
    {
        get => Scale * 100.0;
        set => Scale = value / 100.0;
    }

    public bool HasImage => Image is not null;

    /// <summary>
    /// Decodes the image and seeds rendered width/height from the content
    /// area's outer radius (100% should roughly fill the printable area).
    /// When <paramref name="preloaded"/> supplies a decoded image and
    /// thumbnail from <see cref="DesignViewModel.PreloadLayerImagesAsync"/>
    /// (decoded off the UI thread), the synchronous decodes are skipped.
    /// Returns false if the file can't be decoded.
    /// </summary>
    public bool LoadImage(
        double contentOuterRadiusMm,
        (BitmapSource? Image, BitmapSource? Thumbnail)? preloaded = null)
    {
        // If the preloaded tuple has a null image, the file at ImagePath is decoded instead.
        Image = preloaded?.Image ?? DesignComposer.DecodeFrozenImage(ImagePath);
        if (Image is null)
            return false;

        double pxW = Image.PixelWidth;
        double pxH = Image.PixelHeight;
        // A decoded image with no pixels is dropped so HasImage reports false.
        if (pxW <= 0 || pxH <= 0)
        {
            Image = null;
            return false;
        }

        // The longer side spans the full content diameter and the shorter side keeps the aspect
        // ratio. For example, a 58 mm radius with a 4000×3000 px image gives 116 × 87 mm.
        double size = 2.0 * contentOuterRadiusMm;
        if (pxW >= pxH)
        {
            BaseWidthMm = size;
            BaseHeightMm = size * pxH / pxW;
        }
        else
        {
            BaseHeightMm = size;
            BaseWidthMm = size * pxW / pxH;
        }

        // The thumbnail is only assigned when none is set yet. A preloaded thumbnail is used
        // before decoding from ImagePath.
        Thumbnail ??= preloaded?.Thumbnail ?? DesignComposer.DecodeThumbnail(ImagePath);

        return true;
    }

    /// <summary>
    /// ScalePercent has no field of its own, so its change is raised here.
    /// </summary>
    partial void OnScaleChanged(double value) => OnPropertyChanged(nameof(ScalePercent));
}
