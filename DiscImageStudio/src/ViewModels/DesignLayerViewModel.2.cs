using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Services;
using System.Windows.Media.Imaging;

namespace DiscImageStudio.ViewModels;

public partial class DesignLayerViewModel : ObservableObject
{
    /// <summary>A locally generated identifier, carried into the project record.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _imagePath = string.Empty;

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

    /// <summary>The frozen image decoded from <see cref="ImagePath"/>.</summary>
    public BitmapSource? Image { get; private set; }

    /// <summary>List-size thumbnail, decoded 96 pixels wide at load.</summary>
    public BitmapSource? Thumbnail { get; private set; }

    /// <summary>Width in millimetres at Scale 1; the longer image side spans the content diameter.</summary>
    public double BaseWidthMm { get; private set; }

    /// <summary>Height in millimetres at Scale 1, keeping the image's aspect ratio.</summary>
    public double BaseHeightMm { get; private set; }

    public bool HasImage => Image is not null;

    /// <summary>
    /// Percentage view of <see cref="Scale"/> for the UI.
    /// </summary>
    public double ScalePercent
    {
        get => Scale * 100.0;
        // 150 in the UI becomes a Scale of 1.5; the setter goes through Scale, so the ScalePercent
        // notification below fires too.
        set => Scale = value / 100.0;
    }

    partial void OnScaleChanged(double value)
    {
        OnPropertyChanged(nameof(ScalePercent));
    }

    /// <summary>
    /// Decodes <see cref="ImagePath"/> into a frozen image and sizes the layer so its
    /// longer side spans the content diameter.
    /// </summary>
    /// <returns>False when the file cannot be decoded as an image.</returns>
    public bool LoadImage(double contentOuterRadiusMm)
    {
        Image = DesignComposer.DecodeFrozenImage(ImagePath);
        if (Image is null)
        {
            return false;
        }

        double width = Image.PixelWidth;
        double height = Image.PixelHeight;
        // A decoder can hand back an image with a zero dimension; without this check the
        // aspect-ratio division below would produce infinity or NaN sizes.
        if (width <= 0 || height <= 0)
        {
            Image = null;
            return false;
        }

        // Worked example: with the CD default outer radius of 56.8mm the diameter is 113.6mm, so a
        // 4000x3000 image gets 113.6mm by 85.2mm at Scale 1.
        double diameter = 2.0 * contentOuterRadiusMm;
        if (width >= height)
        {
            BaseWidthMm = diameter;
            BaseHeightMm = diameter * height / width;
        }
        else
        {
            BaseHeightMm = diameter;
            BaseWidthMm = diameter * width / height;
        }

        // The thumbnail is decoded only on the first successful load, so reloading the same layer
        // keeps the earlier one instead of decoding the file again.
        Thumbnail ??= DesignComposer.DecodeThumbnail(ImagePath);
        return true;
    }
}
