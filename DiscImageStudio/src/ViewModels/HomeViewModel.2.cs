/*
 * Backs the start page. The constructor wires commands that forward to the shell, then fills the
 * template and recent-project collections. Templates are rebuilt whenever the state object reports
 * a change to any preset list. Recents are reloaded from the store after every removal or clear.
 * Shell busy and project events are turned into change notifications, so bound buttons and labels
 * follow the shell without polling.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.BluRay;
using DiscImageStudio.Cd;
using DiscImageStudio.Core;
using DiscImageStudio.Dvd;
using DiscImageStudio.Services;
using DiscImageStudio.Localization;
using MahApps.Metro.IconPacks;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Start-page model: a project status line plus project templates built from the
/// DVD, CD and Blu-ray presets, and recently opened projects.
/// </summary>
public class HomeViewModel : ObservableObject
{
    /// <summary>How many non-custom presets each family contributes to the template grid.</summary>
    private const int PresetsPerFamily = 2;

    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly RecentProjectStore _recentStore;

    /// <summary>Template cards (blank project first, then a few builtin presets per family).</summary>
    public ObservableCollection<HomeTemplateTile> Templates { get; } = new();

    /// <summary>Recently opened projects, most recent first.</summary>
    public ObservableCollection<RecentProjectTile> Recents { get; } = new();

    public HomeViewModel(ShellViewModel shell, DiscParametersState state, RecentProjectStore recentStore)
    {
        _shell = shell;
        _state = state;
        _recentStore = recentStore;

        // All commands are created before BuildTemplates and RefreshRecentProjects run, because
        // RefreshRecentProjects calls NotifyCanExecuteChanged on two of them and would otherwise
        // hit null.
        NewProjectCommand = new AsyncRelayCommand(_ => _shell.NewProjectCommand.ExecuteAsync(null), () => !_shell.IsBusy);
        OpenProjectCommand = new AsyncRelayCommand(_ => _shell.OpenProjectCommand.ExecuteAsync(null), () => !_shell.IsBusy);
        ContinueProjectCommand = new RelayCommand(() => _shell.NavigateTo(Workspace.Design), () => _shell.IsProjectOpen);
        TemplateCommand = new AsyncRelayCommand<HomeTemplateTile?>(CreateFromTemplate, _ => !_shell.IsBusy);
        OpenRecentCommand = new AsyncRelayCommand<RecentProjectTile?>(OpenRecent, _ => !_shell.IsBusy);
        RemoveRecentCommand = new RelayCommand<RecentProjectTile?>(RemoveRecent);
        ClearRecentsCommand = new RelayCommand(ClearRecents, () => HasRecents);

        // NotifyCommands refreshes every command whose CanExecute reads _shell.IsBusy or
        // _shell.IsProjectOpen. RemoveRecentCommand has no CanExecute, so it needs no refresh.
        _shell.BusyChanged += NotifyCommands;
        _shell.PropertyChanged += Shell_PropertyChanged;
        _state.PropertyChanged += State_PropertyChanged;

        BuildTemplates();
        RefreshRecentProjects();
    }

    /// <summary>Whether any recently opened project exists.</summary>
    public bool HasRecents => Recents.Count > 0;

    public bool IsProjectOpen => _shell.IsProjectOpen;
    public Visibility IsProjectOpenVisibility => _shell.IsProjectOpen ? Visibility.Visible : Visibility.Collapsed;
    public string CurrentProjectName => _shell.CurrentProject?.Name ?? string.Empty;

    public IAsyncRelayCommand NewProjectCommand { get; }
    public IAsyncRelayCommand OpenProjectCommand { get; }
    public RelayCommand ContinueProjectCommand { get; }
    public IAsyncRelayCommand<HomeTemplateTile?> TemplateCommand { get; }
    public IAsyncRelayCommand<RecentProjectTile?> OpenRecentCommand { get; }
    public RelayCommand<RecentProjectTile?> RemoveRecentCommand { get; }
    public RelayCommand ClearRecentsCommand { get; }

    /// <summary>Rebuilds the recent list from the store; existing tiles are reused by entry.</summary>
    internal void RefreshRecentProjects()
    {
        // Tiles are keyed by Entry, so reuse depends on Entry's equality. Two tiles with equal
        // entries would make ToDictionary throw.
        var existing = Recents.ToDictionary(tile => tile.Entry);
        // The list is cleared and refilled in the store's order instead of being patched in place.
        // A store entry with no matching old tile gets a new tile.
        Recents.Clear();
        foreach (var entry in _recentStore.Load())
        {
            Recents.Add(existing.TryGetValue(entry, out var tile) ? tile : RecentProjectTile.Create(entry));
        }

        // Project-related properties are raised here as well, so a refresh also brings the project
        // banner in line with the shell.
        OnPropertyChanged(nameof(HasRecents));
        OnPropertyChanged(nameof(IsProjectOpen));
        OnPropertyChanged(nameof(IsProjectOpenVisibility));
        OnPropertyChanged(nameof(CurrentProjectName));
        ContinueProjectCommand.NotifyCanExecuteChanged();
        // ClearRecentsCommand's CanExecute reads HasRecents, which only changes when this method
        // repopulates Recents.
        ClearRecentsCommand.NotifyCanExecuteChanged();
    }

    private void NotifyCommands()
    {
        NewProjectCommand.NotifyCanExecuteChanged();
        OpenProjectCommand.NotifyCanExecuteChanged();
        TemplateCommand.NotifyCanExecuteChanged();
        OpenRecentCommand.NotifyCanExecuteChanged();
        ContinueProjectCommand.NotifyCanExecuteChanged();
    }

    private void Shell_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only project-related shell properties matter here; busy state arrives separately through
        // BusyChanged.
        if (e.PropertyName is nameof(ShellViewModel.IsProjectOpen) or nameof(ShellViewModel.CurrentProject))
        {
            OnPropertyChanged(nameof(IsProjectOpen));
            OnPropertyChanged(nameof(IsProjectOpenVisibility));
            OnPropertyChanged(nameof(CurrentProjectName));
            ContinueProjectCommand.NotifyCanExecuteChanged();
        }
    }

    private void BuildTemplates()
    {
        // The list is rebuilt from scratch, so at most 1 blank plus 2 per family, or 7 tiles, are
        // present. A family with fewer non-custom presets contributes fewer tiles.
        Templates.Clear();
        Templates.Add(HomeTemplateTile.Blank);
        foreach (var preset in _state.DvdPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.Dvd, PackIconLucideKind.Disc));
        }

        foreach (var preset in _state.CdPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.Cd, PackIconLucideKind.Disc3));
        }

        foreach (var preset in _state.BluRayPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.BluRay, PackIconLucideKind.DiscAlbum));
        }
    }

    private static HomeTemplateTile CreateTemplate(string presetId, string displayName, OpticalDiscFamily family, PackIconLucideKind icon)
    {
        // Only Dvd and BluRay are matched explicitly; any other family value, not only Cd, gets
        // the "CD" badge.
        var badge = family switch
        {
            OpticalDiscFamily.Dvd => "DVD",
            OpticalDiscFamily.BluRay => L.T("蓝光"),
            _ => "CD"
        };
        // Card titles drop a trailing full-width qualifier, while the preset id is kept unchanged
        // for creating the project.
        return new HomeTemplateTile(presetId, StripQualifier(displayName), badge, icon, family, false);
    }

    private void State_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to any of the three preset lists triggers a full template rebuild, since each
        // family's slice is taken from its own list.
        if (e.PropertyName is nameof(DiscParametersState.CdPresets)
            or nameof(DiscParametersState.DvdPresets)
            or nameof(DiscParametersState.BluRayPresets))
        {
            BuildTemplates();
        }
    }

    private async Task CreateFromTemplate(HomeTemplateTile? tile)
    {
        // A null tile or the blank tile falls back to the shell's plain new-project command
        // instead of a preset-based project.
        if (tile is null || tile.IsBlank)
        {
            await _shell.NewProjectCommand.ExecuteAsync(null);
            return;
        }

        await _shell.RequestNewProjectFromTemplateAsync(tile.Family, tile.PresetId);
    }

    private async Task OpenRecent(RecentProjectTile? tile)
    {
        if (tile is null)
        {
            return;
        }

        var entry = tile.Entry;
        // The path is checked before opening so a missing file produces a warning toast showing
        // the path, and the project is not opened.
        if (!File.Exists(entry.ProjectPath))
        {
            _shell.ShowToast(L.T("无法打开工程"), L.F($"工程文件已移动或删除：\n{entry.ProjectPath}"), ToastKind.Warning);
            return;
        }

        await _shell.OpenProjectFromAsync(entry.ProjectPath);
    }

    private void RemoveRecent(RecentProjectTile? tile)
    {
        if (tile is null)
        {
            return;
        }

        // Removal goes through the store by path. The tile list is then reloaded so Recents and
        // HasRecents match what the store holds.
        _recentStore.Remove(tile.Entry.ProjectPath);
        RefreshRecentProjects();
    }

    private void ClearRecents()
    {
        // After clearing the store, the refresh empties Recents, and ClearRecentsCommand becomes
        // disabled.
        _recentStore.Clear();
        RefreshRecentProjects();
    }

    /// <summary>Drops the " （…）" qualifier from a localized display name for template card titles.</summary>
    private static string StripQualifier(string displayName)
    {
        // Uses the last full-width opening bracket, so only the final qualifier is removed. For
        // example, "Alpha （x）" finds the bracket at 6 and yields "Alpha".
        var index = displayName.LastIndexOf('（');
        // If the index is 0, the whole name is the qualifier and it is kept. A name without a
        // closing full-width bracket at the end is also kept.
        if (index > 0 && displayName.EndsWith('）'))
        {
            var stripped = displayName[..index].Trim();
            // Guards against a result made only of spaces, which would leave an empty card title;
            // the original name is returned instead.
            if (stripped.Length > 0)
            {
                return stripped;
            }
        }

        return displayName;
    }
}
