/*
 * Builds the Home tab's tiles and forwards its commands to the shell. Template tiles start with a
 * blank tile, followed by up to two non-custom presets for each of DVD, CD and Blu-ray. Recent
 * tiles are loaded from the recent-project store, and existing tiles are reused where the entry
 * matches. The shell's busy and open-project state decides when commands are enabled and which
 * header values are shown. Any change to a preset list rebuilds the templates, and removing or
 * clearing recents reloads the list from the store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Cd;
using DiscImageStudio.Core;
using DiscImageStudio.Dvd;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;
using MahApps.Metro.IconPacks;
using static DiscImageStudio.Localization.L;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Drives the Home tab: a canvas of quick actions, blank/template project
/// tiles and persisted recent-project tiles.
/// </summary>
public class HomeViewModel : ObservableObject
{
    // How many templates each family contributes above its blank tile.
    private const int PresetsPerFamily = 2;

    /// <summary>
    /// The shell performs project creation, opening and navigation, and it supplies the busy and
    /// open-project state read below.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly RecentProjectStore _recentStore;

    public HomeViewModel(ShellViewModel shell, DiscParametersState state, RecentProjectStore recentStore)
    {
        _shell = shell;
        _state = state;
        _recentStore = recentStore;

        // Both lambdas ignore their parameter and run the shell's own command. The busy check is
        // only re-evaluated when NotifyCommands runs on the shell's BusyChanged event.
        NewProjectCommand = new AsyncRelayCommand(_ => _shell.NewProjectCommand.ExecuteAsync(null), () => !_shell.IsBusy);
        OpenProjectCommand = new AsyncRelayCommand(_ => _shell.OpenProjectCommand.ExecuteAsync(null), () => !_shell.IsBusy);
        ContinueProjectCommand = new RelayCommand(
            () => _shell.NavigateTo(Workspace.Design),
            () => _shell.IsProjectOpen);
        TemplateCommand = new AsyncRelayCommand<HomeTemplateTile>(CreateFromTemplate, _ => !_shell.IsBusy);
        OpenRecentCommand = new AsyncRelayCommand<RecentProjectTile>(OpenRecent, _ => !_shell.IsBusy);
        // Has no can-execute predicate, so removal stays available while the shell is busy, unlike
        // OpenRecentCommand.
        RemoveRecentCommand = new RelayCommand<RecentProjectTile>(RemoveRecent);
        // Enabled only while Recents is non-empty, and RefreshRecentProjects re-notifies it after
        // every reload.
        ClearRecentsCommand = new RelayCommand(ClearRecents, () => HasRecents);

        _shell.BusyChanged += NotifyCommands;
        _shell.PropertyChanged += Shell_PropertyChanged;
        _state.PropertyChanged += State_PropertyChanged;

        // Runs after the fields are assigned, because both builders read the state and the store.
        BuildTemplates();
        RefreshRecentProjects();
    }

    public ObservableCollection<HomeTemplateTile> Templates { get; } = new();

    public ObservableCollection<RecentProjectTile> Recents { get; } = new();

    public bool HasRecents => Recents.Count > 0;

    // Surfaced for the canvas header / cards.
    public bool IsProjectOpen => _shell.IsProjectOpen;

    /// <summary>
    /// A Visibility form of IsProjectOpen for direct binding, raised together with it.
    /// </summary>
    public Visibility IsProjectOpenVisibility
        => _shell.IsProjectOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Falls back to an empty string so a header binding never receives null when no project is
    /// open.
    /// </summary>
    public string CurrentProjectName => _shell.CurrentProject?.Name ?? string.Empty;

    public IAsyncRelayCommand NewProjectCommand { get; }

    public IAsyncRelayCommand OpenProjectCommand { get; }

    public RelayCommand ContinueProjectCommand { get; }

    /// <summary>
    /// Creates a fresh project from the given template tile; the blank tile
    /// starts an empty project.
    /// </summary>
    public IAsyncRelayCommand<HomeTemplateTile> TemplateCommand { get; }

    public IAsyncRelayCommand<RecentProjectTile> OpenRecentCommand { get; }

    public RelayCommand<RecentProjectTile> RemoveRecentCommand { get; }

    public RelayCommand ClearRecentsCommand { get; }

    /// <summary>
    /// Re-reads the persisted recent list.
    /// </summary>
    internal void RefreshRecentProjects()
    {
        // Reuse existing tiles (and their loading state) where the entry is
        // unchanged.
        var existing = Recents.ToDictionary(tile => tile.Entry);
        // Clearing here does not discard the tiles, because the dictionary above still holds them
        // for reuse.
        Recents.Clear();
        foreach (var entry in _recentStore.Load())
        {
            // Reuse depends on entry equality. An unchanged entry keeps its tile, so an IsLoading
            // flag set during an open survives a reload.
            Recents.Add(existing.TryGetValue(entry, out var tile)
                ? tile
                : RecentProjectTile.Create(entry));
        }

        // Clear and Add change the count, so HasRecents has to be raised. The open-project values
        // are refreshed here as well, so callers of a reload also get those bindings and commands
        // up to date.
        OnPropertyChanged(nameof(HasRecents));
        OnPropertyChanged(nameof(IsProjectOpen));
        OnPropertyChanged(nameof(IsProjectOpenVisibility));
        OnPropertyChanged(nameof(CurrentProjectName));
        ContinueProjectCommand.NotifyCanExecuteChanged();
        ClearRecentsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-stamps the localized labels shown on tiles once the UI language
    /// changes; recents are rebuilt from scratch.
    /// </summary>
    internal void Relocalize()
    {
        BuildTemplates();
        // Emptying Recents first leaves the reuse dictionary empty, so every recent tile is
        // recreated in the new language.
        Recents.Clear();
        RefreshRecentProjects();
    }

    /// <summary>
    /// Covers the busy-gated commands only; the recents commands do not depend on IsBusy.
    /// </summary>
    private void NotifyCommands()
    {
        NewProjectCommand.NotifyCanExecuteChanged();
        OpenProjectCommand.NotifyCanExecuteChanged();
        TemplateCommand.NotifyCanExecuteChanged();
        OpenRecentCommand.NotifyCanExecuteChanged();
        ContinueProjectCommand.NotifyCanExecuteChanged();
    }

    private void Shell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two shell properties affect the Home header and the Continue command.
        if (e.PropertyName is nameof(ShellViewModel.IsProjectOpen)
            or nameof(ShellViewModel.CurrentProject))
        {
            OnPropertyChanged(nameof(IsProjectOpen));
            OnPropertyChanged(nameof(IsProjectOpenVisibility));
            OnPropertyChanged(nameof(CurrentProjectName));
            ContinueProjectCommand.NotifyCanExecuteChanged();
        }
    }

    private void BuildTemplates()
    {
        Templates.Clear();
        // Added first so the blank tile leads the canvas.
        Templates.Add(HomeTemplateTile.CreateBlank());

        // The first few built-in presets per family keep the canvas
        // scannable while still offering quick starting points.
        foreach (var preset in _state.DvdPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.Dvd, PackIconLucideKind.Disc, preset.Contributor));
        }

        foreach (var preset in _state.CdPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.Cd, PackIconLucideKind.Disc3, preset.Contributor));
        }

        foreach (var preset in _state.BluRayPresets.Where(value => !value.IsCustom).Take(PresetsPerFamily))
        {
            Templates.Add(CreateTemplate(preset.Id, preset.DisplayName, OpticalDiscFamily.BluRay, PackIconLucideKind.DiscAlbum, preset.Contributor));
        }
    }

    private static HomeTemplateTile CreateTemplate(string presetId, string displayName, OpticalDiscFamily family, PackIconLucideKind icon, string? contributor)
    {
        // Strip the contributor qualifier from the display name so the card
        // reads cleanly.
        var familyLabel = family switch
        {
            OpticalDiscFamily.Dvd => "DVD",
            OpticalDiscFamily.BluRay => T("蓝光"),
            _ => "CD",
        };
        // The contributor travels separately on the tile, so removing it from the name loses
        // nothing.
        return new HomeTemplateTile(presetId, StripQualifier(displayName), familyLabel, icon, family, IsBlank: false, contributor);
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to any of the three preset lists rebuilds all template tiles, including the
        // blank one.
        if (e.PropertyName is nameof(DiscParametersState.CdPresets)
            or nameof(DiscParametersState.DvdPresets)
            or nameof(DiscParametersState.BluRayPresets))
        {
            BuildTemplates();
        }
    }

    private async Task CreateFromTemplate(HomeTemplateTile? tile)
    {
        // A null tile is treated like the blank tile and starts an empty project through the
        // shell.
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
        // Checked before any loading state is set. A missing file produces only a warning toast
        // and leaves the entry in the recent list.
        if (!File.Exists(entry.ProjectPath))
        {
            _shell.ShowToast(T("无法打开工程"), F($"工程文件已移动或删除：\n{entry.ProjectPath}"), ToastKind.Warning);
            return;
        }

        // Reset in finally, so the tile's loading state clears even if the open throws.
        tile.IsLoading = true;
        try
        {
            await _shell.OpenProjectFromAsync(entry.ProjectPath);
        }
        finally
        {
            tile.IsLoading = false;
        }
    }

    private void RemoveRecent(RecentProjectTile? tile)
    {
        if (tile is null)
        {
            return;
        }

        // Removal is keyed by project path. The list is then reloaded from the store rather than
        // edited locally, so it mirrors what was persisted.
        _recentStore.Remove(tile.Entry.ProjectPath);
        RefreshRecentProjects();
    }

    private void ClearRecents()
    {
        _recentStore.Clear();
        RefreshRecentProjects();
    }

    // “极简标准 DVD（作者）” → “极简标准 DVD”.
    private static string StripQualifier(string displayName)
    {
        // Looks for the last full-width opening parenthesis and needs a full-width closing one at
        // the end. For example, a name that is only "（x）" has index 0 and stays unchanged.
        var index = displayName.LastIndexOf('（');
        if (index > 0 && displayName.EndsWith('）'))
        {
            var trimmed = displayName[..index].Trim();
            // If only whitespace precedes the qualifier, trimming leaves nothing, so the original
            // name is returned instead of an empty label.
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }

        return displayName;
    }
}
