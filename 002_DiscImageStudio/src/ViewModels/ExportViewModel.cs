using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The Export page's view model. It holds the choice of the folder written to the disc, which the
/// Design page's Files card shares.
/// </summary>
public partial class ExportViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;

    public ExportViewModel(ShellViewModel shell, DiscParametersState state)
    {
        _shell = shell;
        _state = state;
        BrowseDataCommand = new RelayCommand(BrowseData);
    }

    /// <summary>Chooses the data directory of the family the design targets.</summary>
    public RelayCommand BrowseDataCommand { get; }

    private void BrowseData()
    {
        OpticalDiscFamily family = _shell.Design.Family;
        string? current = family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdDataDirectory,
            OpticalDiscFamily.BluRay => _state.BdDataDirectory,
            _ => _state.CdDataDirectory,
        };
        string? picked = _shell.Dialogs?.PickFolder(L.T("选择要写入光盘的文件夹"), current);
        if (picked is null)
            return;
        switch (family)
        {
            case OpticalDiscFamily.Dvd:
                _state.DvdDataDirectory = picked;
                break;
            case OpticalDiscFamily.BluRay:
                _state.BdDataDirectory = picked;
                break;
            default:
                _state.CdDataDirectory = picked;
                // With files the CD output becomes an ISO, without cue sheet or interleave.
                _state.NormalizeCdOutputFormat();
                break;
        }
    }
}
