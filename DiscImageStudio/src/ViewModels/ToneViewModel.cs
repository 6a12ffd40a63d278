using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Core;
using DiscImageStudio.Imaging;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The Design page's tone card: edits the shared state's tone within <see cref="ToneProfile"/>'s
/// limits and shows the latest design composite as the disc will carry it.
/// </summary>
public sealed partial class ToneViewModel : ObservableObject
{
    /// <summary>Pixel width of the preview image; the rail shows it about 200 px wide, wider only when stacked.</summary>
    private const int PreviewSize = 400;

    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly DesignViewModel _design;
    private string? _compositePath;
    private readonly CoalescedRender _preview;

    /// <summary>The composite dithered with the current tone; null while there is no composite.</summary>
    [ObservableProperty]
    private BitmapSource? _previewImage;

    public ToneViewModel(ShellViewModel shell, DiscParametersState state, DesignViewModel design)
    {
        _shell = shell;
        _state = state;
        _design = design;
        _preview = new CoalescedRender(RenderPreviewAsync);
        state.PropertyChanged += State_PropertyChanged;
        design.PropertyChanged += Design_PropertyChanged;
        design.CompositeRendered += path =>
        {
            _compositePath = path;
            _ = _preview.RequestAsync();
        };
    }

    public double DitherStrength
    {
        get => _state.ToneDitherStrength;
        set => _state.ToneDitherStrength = Math.Clamp(double.IsFinite(value) ? value : 0.0, 0.0, 1.0);
    }

    public double Brightness
    {
        get => _state.ToneBrightness;
        set => _state.ToneBrightness = Math.Clamp(double.IsFinite(value) ? value : 0.0,
            ToneProfile.MinimumBrightness, ToneProfile.MaximumBrightness);
    }

    public bool SrgbLinearization
    {
        get => _state.ToneSrgbLinearization;
        set => _state.ToneSrgbLinearization = value;
    }

    // The level choice is a pair of radio buttons: only the one being checked sets the state.
    public bool IsTwoLevels
    {
        get => _state.ToneLevels != ToneProfile.FourLevels;
        set
        {
            if (value)
                _state.ToneLevels = ToneProfile.TwoLevels;
        }
    }

    public bool IsFourLevels
    {
        get => _state.ToneLevels == ToneProfile.FourLevels;
        set
        {
            if (value && _design.IsCd)
                _state.ToneLevels = ToneProfile.FourLevels;
        }
    }

    /// <summary>Four levels are offered only for CD; DVD and BD write two (ProjectSession clamps them alike).</summary>
    public Visibility FourLevelsVisibility => _design.IsCd ? Visibility.Visible : Visibility.Collapsed;

    public string DitherStrengthLabel => L.F($"抖动强度 {DitherStrength:P0}");

    public string BrightnessLabel => L.F($"亮度 {Brightness:+0;-0;0}");

    public void Relocalize()
    {
        OnPropertyChanged(nameof(DitherStrengthLabel));
        OnPropertyChanged(nameof(BrightnessLabel));
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DiscParametersState.ToneDitherStrength):
                OnPropertyChanged(nameof(DitherStrength));
                OnPropertyChanged(nameof(DitherStrengthLabel));
                break;
            case nameof(DiscParametersState.ToneBrightness):
                OnPropertyChanged(nameof(Brightness));
                OnPropertyChanged(nameof(BrightnessLabel));
                break;
            case nameof(DiscParametersState.ToneSrgbLinearization):
                OnPropertyChanged(nameof(SrgbLinearization));
                break;
            case nameof(DiscParametersState.ToneLevels):
                OnPropertyChanged(nameof(IsTwoLevels));
                OnPropertyChanged(nameof(IsFourLevels));
                break;
            // Raised after each tone field.
            case nameof(DiscParametersState.Tone):
                _ = _preview.RequestAsync();
                break;
        }
    }

    private void Design_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DesignViewModel.IsCd))
            return;
        OnPropertyChanged(nameof(FourLevelsVisibility));
        if (!_design.IsCd && _state.ToneLevels == ToneProfile.FourLevels)
            _state.ToneLevels = ToneProfile.TwoLevels;
    }

    /// <summary>
    /// Renders the latest composite with the latest tone; <see cref="CoalescedRender"/> runs one at
    /// a time and gathers changes made meanwhile into one more render.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        string? path = _compositePath;
        ToneProfile tone = _state.Tone.Normalized();
        try
        {
            PreviewImage = path is null ? null : await StaWorker.RunAsync(() => RenderPreview(path, tone));
        }
        catch (Exception ex)
        {
            // A failed preview leaves the last one in place; the export is not affected.
            _shell.AppendLog(JobDiagnostics.FormatLog(L.T("色调预览失败"), ex));
        }
    }

    /// <summary>
    /// Two levels follow the rule the Blu-ray image applies (<see cref="ToneProfile.UseWhite"/>);
    /// four levels, CD only, are error-diffused over the four ring levels after the brightness and
    /// linearization of <see cref="ToneProfile.AdjustedGray"/>.
    /// </summary>
    private static BitmapSource RenderPreview(string compositePath, ToneProfile tone)
    {
        var decoded = new BitmapImage();
        using (FileStream stream = new(compositePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            decoded.BeginInit();
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.DecodePixelWidth = PreviewSize;
            decoded.StreamSource = stream;
            decoded.EndInit();
        }
        var bgra = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        byte[] pixels = new byte[checked(width * height * 4)];
        bgra.CopyPixels(pixels, width * 4, 0);

        int count = width * height;
        byte[] gray;
        if (tone.Levels == ToneProfile.FourLevels)
        {
            for (int i = 0; i < count; i++)
            {
                byte adjusted = tone.AdjustedGray(BluRayImageLoader.Gray(pixels, i));
                pixels[4 * i] = pixels[4 * i + 1] = pixels[4 * i + 2] = adjusted;
                pixels[4 * i + 3] = 255;
            }
            gray = FourLevelDither.ProcessPixels(pixels, width, height);
        }
        else
        {
            gray = new byte[count];
            for (int i = 0; i < count; i++)
                gray[i] = tone.UseWhite(BluRayImageLoader.Gray(pixels, i), i) ? (byte)255 : (byte)0;
        }

        var preview = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, gray, width);
        preview.Freeze();
        return preview;
    }
}
