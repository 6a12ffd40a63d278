/*
 * Drives the dialog that either creates a disc project or edits an existing project's geometry.
 * Template tiles are built from the shared state's CD, DVD and Blu-ray presets plus a blank tile
 * per family, and choosing a tile writes its radii, sector count and pitch coefficients as text
 * into the input fields. Family, template category and selected tile are linked through the
 * generated change handlers, with suppress flags stopping one change from re-applying a template
 * on top of another. In edit mode a switch first waits on an async confirmation callback and can
 * be reverted to the tile last applied. Confirm parses and validates the text, builds a result
 * with a sanitized .discproj path, records the preset id as recent and calls the close callback
 * set by the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.BluRay;
using DiscImageStudio.Cd;
using DiscImageStudio.Core;
using DiscImageStudio.Dvd;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

public partial class ProjectDialogViewModel : ObservableObject
{
    /// <summary>
    /// Shared parameter state: supplies the preset lists and the Blu-ray invert flag, and adds or
    /// removes user presets.
    /// </summary>
    private readonly DiscParametersState _state;
    /// <summary>
    /// Ordered store of recently used preset ids; Load gives the order shown in the Recent panel,
    /// and Record and Remove keep it in step with confirms and deletions.
    /// </summary>
    private readonly RecentTemplateStore _recentTemplates;

    /// <summary>
    /// Fixed for the dialog's lifetime; it picks between the create and edit branches in nearly
    /// every handler below.
    /// </summary>
    private readonly bool _editMode;

    /// <summary>"最近"面板的索引。</summary>
    public const int RecentCategoryIndex = 0;

    /// <summary>面板的标题，顺序即面板顺序。</summary>
    public IReadOnlyList<string> TemplateCategories { get; } = new[] { L.T("最近"), "CD", "DVD", L.T("蓝光") };

    /// <summary>
    /// The project directory from the request, or an empty string, goes on to the directory check
    /// at the end of the constructor, which falls back to the default projects folder.
    /// </summary>
    public ProjectDialogViewModel(DiscParametersState state, ProjectDialogRequest request)
        : this(state, request, new RecentTemplateStore(), request.ProjectDirectory ?? string.Empty)
    {
    }

    /// <summary>
    /// Takes the recent-template store and default folder as parameters instead of creating them.
    /// </summary>
    internal ProjectDialogViewModel(
        DiscParametersState state,
        ProjectDialogRequest request,
        RecentTemplateStore recentTemplates,
        string defaultProjectDirectory = "")
    {
        _state = state;
        _recentTemplates = recentTemplates;
        _editMode = request.EditMode;
        // In edit mode this initial value stays until a preset switch or ApplyTemplate runs, since
        // edit mode applies no template during construction.
        _templateInvertMapping = _state.BdInvertMapping;

        // Commands are created before any property is set, because setting Name runs
        // OnNameChanged, which calls ConfirmCommand.NotifyCanExecuteChanged.
        ConfirmCommand = new RelayCommand(Confirm, CanConfirm);
        BrowseSavePathCommand = new RelayCommand(BrowseSavePath);
        SaveAsPresetCommand = new RelayCommand(SaveAsPreset);
        // Delete is only enabled for user preset tiles; DeletePreset checks the same rule again
        // for direct calls.
        DeletePresetCommand = new RelayCommand<ProjectTemplateTile>(
            DeletePreset, static tile => tile is not null && tile.IsUserPreset);

        // Runs before BuildTemplates, so if this changes Family its handler works while
        // AllTemplates is still empty; in edit mode the Family set here decides which tiles
        // BuildTemplates shows.
        FamilyIndex = (int)(request.PreselectFamily ?? OpticalDiscFamily.Cd);

        // Must precede the preselection below, since preset-id lookups and the Recent list read
        // AllTemplates.
        BuildTemplates();

        if (_editMode)
        {
            // Edit mode keeps the project's own name and folder (the directory is passed above).
            Name = request.ProjectName ?? string.Empty;
        }
        else
        {
            ProjectTemplateTile? preselected = null;
            if (request.PresetId is not null)
            {
                // Searches every family, so a preset id from any panel can be preselected.
                preselected = AllTemplates.FirstOrDefault(t => t.PresetId == request.PresetId);
            }

            if (preselected is null && request.PreselectFamily is { } family)
            {
                // Falls back to the requested family's blank tile when no preset id was given or
                // it no longer resolves.
                preselected = BlankTileFor(family);
            }

            if (preselected is not null)
            {
                // The template is set before the category, so it is the first one applied and
                // names the project; the category handler then keeps it, as it is visible there.
                SelectedTemplate = preselected;
                // By the time this runs, the selection handler has already moved Family under
                // suppression, so the Family assignment below normally matches and triggers
                // nothing.
                TemplateCategoryIndex = CategoryForFamily(preselected.Family);
                Family = preselected.Family;
            }
            else
            {
                // The first stored id that still resolves to a tile; ids of deleted presets are
                // skipped by RecentVisibleTemplates.
                ProjectTemplateTile? lastUsed = RecentVisibleTemplates().FirstOrDefault();
                if (lastUsed is not null)
                {
                    // Switching to Recent rebuilds the visible list and, with nothing selected
                    // yet, selects its first tile, which is lastUsed itself.
                    TemplateCategoryIndex = RecentCategoryIndex;
                    Family = lastUsed.Family;
                    SelectedTemplate = lastUsed;
                }
                else
                {
                    // With no preset request and no resolvable recent id, the dialog opens on the
                    // CD panel with the CD blank tile.
                    TemplateCategoryIndex = CategoryForFamily(OpticalDiscFamily.Cd);
                    Family = OpticalDiscFamily.Cd;
                    SelectedTemplate = BlankTileFor(OpticalDiscFamily.Cd);
                }
            }
        }

        // A directory is kept only if it is non-blank and exists on disk; otherwise the default
        // projects folder is used.
        SaveDirectory = !string.IsNullOrWhiteSpace(defaultProjectDirectory)
                         && Directory.Exists(defaultProjectDirectory)
            ? defaultProjectDirectory
            : ProjectJsonStore.GetDefaultProjectsDirectory();
    }

    public bool EditMode => _editMode;

    /// <summary>
    /// Title and confirm label switch between the create and edit wording.
    /// </summary>
    public string DialogTitle => _editMode ? L.T("工程设置") : L.T("新建工程");
    public string ConfirmLabel => _editMode ? L.T("确定") : L.T("创建工程");

    /// <summary>编辑模式里盘型已定，模板行随之收起。</summary>
    public Visibility TemplateTabsVisibility => _editMode ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Shown only in edit mode, the opposite of the template tabs.
    /// </summary>
    public Visibility EditModeVisibility => _editMode ? Visibility.Visible : Visibility.Collapsed;

    public Visibility IsDvdFieldsVisibility => IsDvd ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IsBluRayFieldsVisibility => IsBluRay ? Visibility.Visible : Visibility.Collapsed;

    public bool IsCd => Family == OpticalDiscFamily.Cd;
    public bool IsDvd => Family == OpticalDiscFamily.Dvd;
    public bool IsBluRay => Family == OpticalDiscFamily.BluRay;

    /// <summary>
    /// Anything that is neither DVD nor Blu-ray shows as CD.
    /// </summary>
    public string FamilyBadge => IsDvd ? "DVD" : IsBluRay ? "BD" : "CD";

    public int FamilyIndex
    {
        get => (int)Family;
        // Out-of-range indices are clamped before the cast, so 5 becomes 2 and -1 becomes 0.
        set => Family = (OpticalDiscFamily)Math.Clamp(value, 0, 2);
    }

    public bool HasSelection => SelectedTemplate is not null;

    public string SaveFileNameHint
    {
        get
        {
            // The hint follows BuildResult's file name: for a name of " My:Disc " it trims,
            // replaces the colon and shows My_Disc.discproj.
            var name = string.IsNullOrWhiteSpace(Name) ? L.T("未命名") : Name.Trim();
            return L.F($"将保存为：{SanitizeFileName(name)}{".discproj"}");
        }
    }

    /// <summary>
    /// 盘心半径按模板切换、又可以手改；
    /// 解析不了就退回该盘型的默认值，这样换模板的一瞬间不会闪回零。
    /// </summary>
    public double InnerRadiusValue =>
        ParameterParser.TryParseMm(InnerRadiusText) ?? (IsBluRay || IsDvd ? 24d : 24.5);

    /// <summary>
    /// Same fallback scheme as the inner radius: 58 mm for DVD and Blu-ray, 56.8 mm for CD when the
    /// text doesn't parse.
    /// </summary>
    public double OuterRadiusValue =>
        ParameterParser.TryParseMm(OuterRadiusText) ?? (IsBluRay || IsDvd ? 58d : 56.8);

    /// <summary>
    /// Changing Family refreshes every family-dependent display property; OnFamilyChanged decides
    /// whether a template is applied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCd), nameof(IsDvd), nameof(IsBluRay), nameof(FamilyIndex),
        nameof(IsDvdFieldsVisibility), nameof(IsBluRayFieldsVisibility),
        nameof(InnerRadiusValue), nameof(OuterRadiusValue), nameof(FamilyBadge))]
    private OpticalDiscFamily _family;

    [ObservableProperty]
    private string _saveDirectory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(SaveFileNameHint))]
    private ProjectTemplateTile? _selectedTemplate;

    /// <summary>
    /// 0 is Recent, 1 to 3 are CD, DVD and Blu-ray, matching TemplateCategories and
    /// CategoryForFamily.
    /// </summary>
    [ObservableProperty]
    private int _templateCategoryIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFileNameHint))]
    private string _name = string.Empty;

    /// <summary>
    /// Keeps the confirm button's enabled state in step with CanConfirm, which only looks at Name.
    /// </summary>
    partial void OnNameChanged(string value) => ConfirmCommand.NotifyCanExecuteChanged();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InnerRadiusValue))]
    private string _innerRadiusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OuterRadiusValue))]
    private string _outerRadiusText = string.Empty;

    [ObservableProperty]
    private string _sectorsText = string.Empty;

    /// <summary>
    /// Pitch coefficients start at zero, the same value every blank tile writes.
    /// </summary>
    [ObservableProperty]
    private string _pitchLinearText = "0";

    [ObservableProperty]
    private string _pitchQuadraticText = "0";

    [ObservableProperty]
    private string _pitchCubicText = "0";

    /// <summary>
    /// Error and saved-preset messages are cleared against each other, so normally only one of them
    /// carries text.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Set after a preset is saved or deleted; cleared when an operation fails or a switched preset
    /// is applied.
    /// </summary>
    [ObservableProperty]
    private string _savedPresetMessage = string.Empty;

    public RelayCommand ConfirmCommand { get; }
    public RelayCommand BrowseSavePathCommand { get; }
    public RelayCommand SaveAsPresetCommand { get; }
    public RelayCommand<ProjectTemplateTile> DeletePresetCommand { get; }

    /// <summary>
    /// Callbacks wired by the view: a null preset dialog counts as cancel, a null folder picker
    /// leaves SaveDirectory unchanged, and a null close callback leaves the dialog open after
    /// Result is set.
    /// </summary>
    internal Func<PresetSaveResult?>? ShowPresetSaveDialog { get; set; }
    internal Func<string, string?>? PickSaveDirectory { get; set; }
    internal Action? CloseWithConfirm { get; set; }

    /// <summary>
    /// 编辑模式里换选预设之前问一声，已编辑的参数会被覆盖。
    /// 返回 false 就撤回预设条的选中。
    /// </summary>
    internal Func<ProjectTemplateTile, System.Threading.Tasks.Task<bool>>? ConfirmPresetSwitch { get; set; }

    /// <summary>Blu-ray 模板是否反转映射；随模板切换。</summary>
    private bool _templateInvertMapping;

    /// <summary>跟着选中的模板换盘型时，不让 OnFamilyChanged 先套一遍默认参数。</summary>
    private bool _suppressFamilyApply;

    /// <summary>撤回预设条选中时不又弹一遍确认。</summary>
    private bool _suppressPresetConfirm;

    /// <summary>删预设那一下重建列表时，条目清空会把选中先变成空；不该在这一刻应用模板。</summary>
    private bool _suppressTemplateApply;

    /// <summary>编辑模式里真正应用到输入框的那张模板；撤回选中时回到它。</summary>
    private ProjectTemplateTile? _appliedTemplate;

    // ---------------- 模板列表 ----------------

    /// <summary>当前面板里的模板；编辑模式下只列本盘型的。</summary>
    public IReadOnlyList<ProjectTemplateTile> VisibleTemplates { get; private set; } = System.Array.Empty<ProjectTemplateTile>();

    /// <summary>全部模板（各盘型的空白/默认 + 预设）；"最近"面板从这里按 id 挑。</summary>
    public IReadOnlyList<ProjectTemplateTile> AllTemplates { get; private set; } = System.Array.Empty<ProjectTemplateTile>();

    /// <summary>
    /// Drives the empty-panel hint below; only the Recent panel has hint text.
    /// </summary>
    public bool HasVisibleTemplates => VisibleTemplates.Count > 0;

    /// <summary>「最近」面板为空时的提示。</summary>
    public string EmptyCategoryHint => TemplateCategoryIndex == RecentCategoryIndex
        ? L.T("还没有最近使用的模板。")
        : string.Empty;

    public Visibility EmptyCategoryVisibility => HasVisibleTemplates ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Tiles are ordered CD blank, CD presets, DVD blank, DVD presets, Blu-ray blank, Blu-ray
    /// presets, leaving out presets marked custom. Every call creates new tile instances, so
    /// callers that rebuild must find their selection again by id and family, not by reference.
    /// </summary>
    private void BuildTemplates()
    {
        var templates = new List<ProjectTemplateTile>
        {
            BlankTileFor(OpticalDiscFamily.Cd),
        };

        foreach (var preset in _state.CdPresets.Where(static p => !p.IsCustom))
        {
            // Radii use the 0.# format, so 24.5 shows as 24.5 and 58.0 as 58.
            templates.Add(new ProjectTemplateTile(preset.Id, preset.DisplayName,
                L.F($"{preset.Sectors:N0} 扇区 · {preset.InnerRadiusMm:0.#}–{preset.OuterRadiusMm:0.#} mm"),
                OpticalDiscFamily.Cd, preset.Contributor));
        }

        templates.Add(BlankTileFor(OpticalDiscFamily.Dvd));
        foreach (var preset in _state.DvdPresets.Where(static p => !p.IsCustom))
        {
            templates.Add(new ProjectTemplateTile(preset.Id, preset.DisplayName,
                L.F($"{preset.TotalSectors:N0} 扇区 · {preset.InnerRadiusMm:0.#}–{preset.OuterRadiusMm:0.#} mm"),
                OpticalDiscFamily.Dvd, preset.Contributor));
        }

        templates.Add(BlankTileFor(OpticalDiscFamily.BluRay));
        foreach (var preset in _state.BluRayPresets.Where(static p => !p.IsCustom))
        {
            // Blu-ray numbers come from the preset's generated parameters, and an inverted mapping
            // adds a suffix to the description.
            var parameters = preset.CreateParameters();
            templates.Add(new ProjectTemplateTile(
                preset.Id,
                preset.DisplayName,
                L.F($"{parameters.TotalSectors:N0} 扇区 · {parameters.InnerRadiusMm:0.#}–{parameters.OuterRadiusMm:0.#} mm")
                + (preset.InvertMapping ? L.T(" · 反转 3T/6T") : string.Empty),
                OpticalDiscFamily.BluRay,
                preset.Contributor));
        }

        AllTemplates = templates;
        OnPropertyChanged(nameof(AllTemplates));
        BuildVisibleTemplates();
    }

    /// <summary>记下的顺序里仍然存在的那些模板，就是『最近』面板的全部内容。</summary>
    private List<ProjectTemplateTile> RecentVisibleTemplates()
    {
        // Follows the store's order; blank tiles never appear because their null ids are never
        // recorded.
        List<ProjectTemplateTile> tiles = new();
        foreach (string presetId in _recentTemplates.Load())
        {
            ProjectTemplateTile? tile = AllTemplates.FirstOrDefault(t => t.PresetId == presetId);
            if (tile is not null)
            {
                tiles.Add(tile);
            }
        }

        return tiles;
    }

    /// <summary>
    /// A new instance on every call; its null PresetId marks it as blank, which ApplyTemplate turns
    /// into the family defaults.
    /// </summary>
    private ProjectTemplateTile BlankTileFor(OpticalDiscFamily family)
    {
        var title = _editMode ? L.T("默认参数") : L.T("空白工程");
        var description = _editMode ? L.T("恢复该盘型的默认几何") : L.T("从默认参数开始");

        return new ProjectTemplateTile(null, title, description, family);
    }

    /// <summary>
    /// Any family other than DVD or Blu-ray maps to the CD panel.
    /// </summary>
    private int CategoryForFamily(OpticalDiscFamily family) => family switch
    {
        OpticalDiscFamily.Dvd => 2,
        OpticalDiscFamily.BluRay => 3,
        _ => 1
    };

    /// <summary>
    /// Edit mode ignores the category and lists only the current family's tiles; otherwise the
    /// Recent panel or the family matching the category is shown.
    /// </summary>
    private void BuildVisibleTemplates()
    {
        VisibleTemplates = _editMode
            ? AllTemplates.Where(t => t.Family == Family).ToList()
            : TemplateCategoryIndex == RecentCategoryIndex
                ? RecentVisibleTemplates()
                : AllTemplates.Where(t => CategoryForFamily(t.Family) == TemplateCategoryIndex).ToList();

        // These properties aren't generated, so each change is raised by hand after the list is
        // replaced.
        OnPropertyChanged(nameof(VisibleTemplates));
        OnPropertyChanged(nameof(HasVisibleTemplates));
        OnPropertyChanged(nameof(EmptyCategoryHint));
        OnPropertyChanged(nameof(EmptyCategoryVisibility));
    }

    /// <summary>
    /// Three cases: suppressed while ApplySelectedTemplate moves the family to match a tile; edit
    /// mode only re-filters the tile row; create mode reloads the fields from the current
    /// selection.
    /// </summary>
    partial void OnFamilyChanged(OpticalDiscFamily value)
    {
        if (_suppressFamilyApply)
        {
            return;
        }

        if (_editMode)
        {
            BuildVisibleTemplates();
            return;
        }

        ApplyTemplate();
    }

    /// <summary>
    /// Category changes are ignored in edit mode, where the tabs are hidden.
    /// </summary>
    partial void OnTemplateCategoryIndexChanged(int value)
    {
        if (_editMode)
        {
            return;
        }

        BuildVisibleTemplates();
        // A selection still visible in the new panel is kept; otherwise the first visible tile is
        // taken, or null for an empty Recent panel, and that selection change applies its
        // template.
        if (SelectedTemplate is null || !VisibleTemplates.Contains(SelectedTemplate))
        {
            SelectedTemplate = VisibleTemplates.FirstOrDefault();
        }
    }

    /// <summary>
    /// During a deletion rebuild nothing is applied. In edit mode, reverts and reselecting the tile
    /// already applied skip the prompt; in create mode the tile is applied at once.
    /// </summary>
    partial void OnSelectedTemplateChanged(ProjectTemplateTile? value)
    {
        if (_suppressTemplateApply)
        {
            return;
        }

        if (_editMode)
        {
            if (!_suppressPresetConfirm && value is not null && !ReferenceEquals(value, _appliedTemplate))
            {
                // Started without awaiting: the handler returns before the user answers, and
                // SelectedTemplate already shows the new tile meanwhile.
                _ = ApplySwitchedPresetAsync(value);
            }

            return;
        }

        ApplySelectedTemplate(value);
    }

    /// <summary>
    /// Moving Family under suppression stops OnFamilyChanged from applying a template, so
    /// ApplyTemplate runs once, after Family already matches the tile.
    /// </summary>
    private void ApplySelectedTemplate(ProjectTemplateTile? value)
    {
        if (value is not null && value.Family != Family)
        {
            _suppressFamilyApply = true;
            try
            {
                Family = value.Family;
            }
            finally
            {
                _suppressFamilyApply = false;
            }
        }

        ApplyTemplate();
    }

    /// <summary>编辑模式里应用新预设：先问一声，同意才写进输入框；不同意就撤回选中。</summary>
    private async System.Threading.Tasks.Task ApplySwitchedPresetAsync(ProjectTemplateTile tile)
    {
        // await 之后 SelectedTemplate 已经是 tile 了，撤回要能回到之前真正应用的那张。
        var previous = _appliedTemplate;

        // 未接线或弹不出确认框时当作不同意。
        bool confirmed;
        // A missing callback or an InvalidOperationException from it counts as a refusal.
        try
        {
            confirmed = ConfirmPresetSwitch is not null && await ConfirmPresetSwitch(tile);
        }
        catch (InvalidOperationException)
        {
            confirmed = false;
        }

        if (!confirmed)
        {
            // The revert goes through OnSelectedTemplateChanged, so the flag stops it from
            // prompting again; if nothing was applied before, the selection is cleared.
            _suppressPresetConfirm = true;
            try
            {
                SelectedTemplate = previous;
            }
            finally
            {
                _suppressPresetConfirm = false;
            }

            return;
        }

        // 应用成功才认：拒绝那一下撤回也必须回到"还是老预设"。
        _appliedTemplate = tile;
        // Stale messages from the previous preset are cleared before the fields are overwritten.
        SavedPresetMessage = string.Empty;
        ErrorMessage = string.Empty;
        ApplyTemplate();
    }

    /// <summary>
    /// Set only when Confirm's validation succeeds; it stays as it was if BuildResult throws.
    /// </summary>
    public ProjectDialogResult? Result { get; private set; }

    /// <summary>
    /// Overwrites every geometry field from the selected tile or the family defaults; typed values
    /// are lost.
    /// </summary>
    private void ApplyTemplate()
    {
        var tile = SelectedTemplate;
        // A project is only named in create mode and only while Name is blank, so a typed name
        // survives later template switches; blank tiles name it 未命名, preset tiles use their title.
        if (!_editMode && tile is not null && string.IsNullOrWhiteSpace(Name))
        {
            Name = tile.PresetId is null ? L.T("未命名") : tile.Title;
        }

        // Starts from the state's flag for Blu-ray and false otherwise; the Blu-ray branches below
        // may override it.
        _templateInvertMapping = Family == OpticalDiscFamily.BluRay && _state.BdInvertMapping;

        // A null PresetId means a blank tile, or no selection at all, and both load the family
        // defaults, constant pitch included.
        if (tile?.PresetId is null)
        {
            // Each family has fixed default text, with all three pitch coefficients zero.
            switch (Family)
            {
                case OpticalDiscFamily.Dvd:
                    InnerRadiusText = "24.0";
                    OuterRadiusText = "58.0";
                    SectorsText = "2295104";
                    PitchLinearText = "0";
                    PitchQuadraticText = "0";
                    PitchCubicText = "0";
                    break;

                case OpticalDiscFamily.BluRay:
                    InnerRadiusText = "24.0";
                    OuterRadiusText = "58.0";
                    SectorsText = "12219392";
                    PitchLinearText = "0";
                    PitchQuadraticText = "0";
                    PitchCubicText = "0";
                    // A blank Blu-ray tile always maps without inversion.
                    _templateInvertMapping = false;
                    break;

                default:
                    InnerRadiusText = "24.5";
                    OuterRadiusText = "56.8";
                    SectorsText = "359849";
                    PitchLinearText = "0";
                    PitchQuadraticText = "0";
                    PitchCubicText = "0";
                    break;
            }

            return;
        }

        if (Family == OpticalDiscFamily.Dvd)
        {
            // An id missing from the list falls back to the manual preset; a custom preset leaves
            // the fields with their current text.
            var preset = _state.DvdPresets.FirstOrDefault(p => p.Id == tile.PresetId) ?? DvdDiscPreset.Manual;
            if (!preset.IsCustom)
            {
                // Round-trip format in the invariant culture, so 24.5 is written as 24.5 whatever
                // decimal separator the UI culture uses.
                InnerRadiusText = preset.InnerRadiusMm.ToString("R", CultureInfo.InvariantCulture);
                OuterRadiusText = preset.OuterRadiusMm.ToString("R", CultureInfo.InvariantCulture);
                SectorsText = preset.TotalSectors.ToString(CultureInfo.InvariantCulture);
                PitchLinearText = preset.PitchLinear.ToString("R", CultureInfo.InvariantCulture);
                PitchQuadraticText = preset.PitchQuadratic.ToString("R", CultureInfo.InvariantCulture);
                PitchCubicText = preset.PitchCubic.ToString("R", CultureInfo.InvariantCulture);
            }

            return;
        }

        if (Family == OpticalDiscFamily.BluRay)
        {
            var preset = _state.BluRayPresets.FirstOrDefault(p => p.Id == tile.PresetId) ?? BluRayDiscPreset.Manual;
            if (!preset.IsCustom)
            {
                var parameters = preset.CreateParameters();
                InnerRadiusText = parameters.InnerRadiusMm.ToString("R", CultureInfo.InvariantCulture);
                OuterRadiusText = parameters.OuterRadiusMm.ToString("R", CultureInfo.InvariantCulture);
                SectorsText = parameters.TotalSectors.ToString(CultureInfo.InvariantCulture);
                PitchLinearText = parameters.PitchLinear.ToString("R", CultureInfo.InvariantCulture);
                PitchQuadraticText = parameters.PitchQuadratic.ToString("R", CultureInfo.InvariantCulture);
                PitchCubicText = parameters.PitchCubic.ToString("R", CultureInfo.InvariantCulture);
                // A Blu-ray preset carries its own invert flag, replacing the state's value.
                _templateInvertMapping = preset.InvertMapping;
            }

            return;
        }

        // Any family not handled above is treated as CD.
        var cd = _state.CdPresets.FirstOrDefault(p => p.Id == tile.PresetId) ?? CdDiscPreset.Manual;
        if (!cd.IsCustom)
        {
            InnerRadiusText = cd.InnerRadiusMm.ToString("R", CultureInfo.InvariantCulture);
            OuterRadiusText = cd.OuterRadiusMm.ToString("R", CultureInfo.InvariantCulture);
            SectorsText = cd.Sectors.ToString(CultureInfo.InvariantCulture);
            PitchLinearText = cd.PitchLinear.ToString("R", CultureInfo.InvariantCulture);
            PitchQuadraticText = cd.PitchQuadratic.ToString("R", CultureInfo.InvariantCulture);
            PitchCubicText = cd.PitchCubic.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Geometry isn't checked here; it is only validated when Confirm runs.
    /// </summary>
    private bool CanConfirm() => !string.IsNullOrWhiteSpace(Name);

    private void BrowseSavePath()
    {
        // The picker starts at the current folder; null means the user cancelled.
        var path = PickSaveDirectory?.Invoke(SaveDirectory);
        if (path is not null)
        {
            SaveDirectory = path;
        }
    }

    /// <summary>
    /// Failures of the three caught kinds go to ErrorMessage and leave the dialog open; any other
    /// exception propagates.
    /// </summary>
    private void Confirm()
    {
        try
        {
            Result = BuildResult();
            ErrorMessage = string.Empty;

            // In edit mode only a confirmed preset counts, not one still waiting on the prompt; in
            // create mode the selection is what was applied.
            var appliedPreset = _editMode ? _appliedTemplate : SelectedTemplate;
            if (appliedPreset?.PresetId is { } appliedId)
            {
                // 空白工程没有预设 id，不记进"最近"。
                _recentTemplates.Record(appliedId);
            }

            CloseWithConfirm?.Invoke();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>把几何校验 + 文件路径拼成 Result。</summary>
    private ProjectDialogResult BuildResult()
    {
        // Whitespace-only names fail here even if the command is run without CanConfirm.
        var name = Name.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException(L.T("请填写工程名。"));
        }

        // Geometry is checked before the save folder, so geometry errors are reported first.
        var (innerRadius, outerRadius, sectors, pitchLinear, pitchQuadratic, pitchCubic) = ParseGeometry();

        var directory = SaveDirectory.Trim();
        if (directory.Length == 0)
        {
            throw new ArgumentException(L.T("请选择保存位置。"));
        }

        // 工程名就是文件名；每个工程一个文件，没有子文件夹。
        var fileName = SanitizeFileName(name) + ".discproj";
        // For folder Projects and name Disc A the path becomes Projects/Disc A.discproj, joined
        // with the platform separator.
        var savePath = Path.Combine(directory, fileName);

        // The invert flag is only passed on for Blu-ray, whatever value the field holds.
        return new ProjectDialogResult(name, Family, innerRadius, outerRadius, sectors,
            pitchLinear, pitchQuadratic, pitchCubic, savePath,
            Family == OpticalDiscFamily.BluRay && _templateInvertMapping);
    }

    /// <summary>解析并校验当前几何输入（和 OK 同一套规则）；失败抛 ArgumentException / FormatException。</summary>
    private (double innerRadius, double outerRadius, long sectors, double pitchLinear, double pitchQuadratic, double pitchCubic) ParseGeometry()
    {
        var innerRadius = ParameterParser.ParsePositiveDouble(InnerRadiusText, L.T("内半径"));
        var outerRadius = ParameterParser.ParsePositiveDouble(OuterRadiusText, L.T("外半径"));

        // Integer style accepts surrounding whitespace and a sign but no group separators, so
        // 1,000 throws FormatException and too many digits throw OverflowException, both caught by
        // the callers.
        var sectors = long.Parse(SectorsText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (sectors <= 0)
        {
            throw new ArgumentException(L.T("扇区数必须是正整数。"));
        }

        // The DVD default passes: 2295104 / 16 = 143444 with no remainder.
        if (IsDvd && sectors % 16 != 0)
        {
            throw new ArgumentException(L.T("DVD 的扇区数必须是 16 的倍数。"));
        }

        if (IsBluRay)
        {
            // The Blu-ray default of 12219392 is 32 × 381856 and equals this limit, which is
            // allowed since only larger counts fail.
            const long bluRayMaxSingleLayerSectors = 12219392L;
            const double bluRayMaxOuterRadiusMm = 60d;

            if (sectors % 32 != 0)
            {
                throw new ArgumentException(L.T("蓝光的扇区数必须是 32 的倍数。"));
            }

            if (sectors > bluRayMaxSingleLayerSectors)
            {
                throw new ArgumentException(L.F($"蓝光扇区数不能超过单层容量 {bluRayMaxSingleLayerSectors:N0}。"));
            }

            if (outerRadius > bluRayMaxOuterRadiusMm)
            {
                throw new ArgumentException(L.T("蓝光外半径不能超过 60 mm。"));
            }
        }

        // Equal radii are rejected too; for Blu-ray this runs after the family checks above.
        if (outerRadius <= innerRadius)
        {
            throw new ArgumentException(L.T("外半径必须大于内半径。"));
        }

        // Pitch coefficients are read and validated for every family, since projects and presets
        // keep them for CD, DVD and Blu-ray alike.
        var pitchLinear = ParameterParser.ParseDouble(PitchLinearText, L.T("相对一次项"));
        var pitchQuadratic = ParameterParser.ParseDouble(PitchQuadraticText, L.T("相对二次项"));
        var pitchCubic = ParameterParser.ParseDouble(PitchCubicText, L.T("相对三次项"));
        // The same pitch validation applies to every family.
        DvdTrackGeometry.ValidatePitchCoefficients(pitchLinear, pitchQuadratic, pitchCubic);
        return (innerRadius, outerRadius, sectors, pitchLinear, pitchQuadratic, pitchCubic);
    }

    /// <summary>把当前几何另存为用户预设。</summary>
    private void SaveAsPreset()
    {
        // Geometry is validated before the name dialog opens, so invalid input never prompts for a
        // name.
        try
        {
            var (innerRadius, outerRadius, sectors, pitchLinear, pitchQuadratic, pitchCubic) = ParseGeometry();
            var dialogResult = ShowPresetSaveDialog?.Invoke();
            if (dialogResult is null)
            {
                return; // 用户取消
            }

            // AddUserPreset's return value is what the confirmation message shows.
            var saved = _state.AddUserPreset(Family, dialogResult.Name, innerRadius, outerRadius, sectors,
                pitchLinear, pitchQuadratic, pitchCubic,
                Family == OpticalDiscFamily.BluRay && _templateInvertMapping);

            ErrorMessage = string.Empty;
            SavedPresetMessage = L.F($"已保存为预设：{saved}");

            // Only edit mode rebuilds the tiles here.
            if (_editMode)
            {
                // 编辑模式里重建预设条，新保存的预设才会出现。
                RefreshTemplatesAfterSave();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException
                                    or InvalidOperationException or InvalidDataException)
        {
            SavedPresetMessage = string.Empty;
            ErrorMessage = L.F($"无法保存预设：{ex.Message}");
        }
    }

    /// <summary>保存之后重建预设条并把应用中的那张选回来。</summary>
    private void RefreshTemplatesAfterSave()
    {
        // 重建会换掉条目实例，先记下应用中那张的 id。
        var appliedId = _appliedTemplate?.PresetId;

        // Rebuilding creates new instances; if nothing was applied yet, the selection is left
        // alone.
        BuildTemplates();
        if (_appliedTemplate is null)
        {
            return;
        }

        // 按 PresetId + 当前盘型找回新实例，用引用相等找不回来。
        var restored = AllTemplates.FirstOrDefault(t => t.Family == Family && t.PresetId == appliedId);

        // The new instance is never reference-equal to the old applied tile, so without the flag
        // reselecting it would start the confirmation prompt.
        _suppressPresetConfirm = true;
        try
        {
            SelectedTemplate = restored;
        }
        finally
        {
            _suppressPresetConfirm = false;
        }

        // Updated after the selection so the applied tile points at a current instance.
        _appliedTemplate = restored;
    }

    /// <summary>
    /// Selection and applied-tile details are captured first, because BuildTemplates replaces every
    /// instance they refer to.
    /// </summary>
    private void DeletePreset(ProjectTemplateTile? tile)
    {
        var presetId = tile?.PresetId;
        if (presetId is null || !tile!.IsUserPreset)
        {
            return;
        }

        var selectedId = SelectedTemplate?.PresetId;
        var selectedFamily = SelectedTemplate?.Family;
        // Ids are compared ordinally, matching exactly.
        var wasInUse = string.Equals(selectedId, presetId, StringComparison.Ordinal);
        var appliedId = _appliedTemplate?.PresetId;
        // Tells a blank tile that was applied apart from nothing applied, since both have a null
        // id.
        var appliedIsBlank = _appliedTemplate?.PresetId is null && _appliedTemplate is not null;
        var appliedIsDeleted = string.Equals(appliedId, presetId, StringComparison.Ordinal);
        try
        {
            // If removal throws, the store and tiles are left as they were and the error is shown.
            var removed = _state.RemoveUserPreset(presetId);
            _recentTemplates.Remove(presetId);

            ErrorMessage = string.Empty;

            // BuildTemplates 把条目整体换成新实例，选中随之变化；这期间不该把模板应用到输入框。
            _suppressTemplateApply = true;
            try
            {
                // Any selection change the rebuild and reselection cause is ignored while the flag
                // is set.
                BuildTemplates();

                if (_editMode)
                {
                    // 编辑模式允许删掉正在应用的预设：参数不动，只是不再选中任何模板。
                    _appliedTemplate = appliedIsDeleted
                        ? null
                        : (appliedIsBlank
                            ? AllTemplates.FirstOrDefault(t => t.Family == Family && t.PresetId is null)
                            : appliedId is null ? null : AllTemplates.FirstOrDefault(t => t.Family == Family && t.PresetId == appliedId));
                    // Under the same flag, restoring the selection in edit mode neither prompts
                    // nor rewrites the fields.
                    SelectedTemplate = _appliedTemplate;
                }
                else
                {
                    // Outside edit mode, deleting the selected preset falls back to the first
                    // visible tile; otherwise the old selection is found again by id and family (a
                    // blank tile has no id), because the rebuild replaced every instance.
                    SelectedTemplate = wasInUse ? VisibleTemplates.FirstOrDefault() :
                        selectedFamily is null ? null : VisibleTemplates.FirstOrDefault(t => t.PresetId == selectedId && t.Family == selectedFamily);
                }
            }
            finally
            {
                _suppressTemplateApply = false;
            }

            // 上面压住了 OnSelectedTemplateChanged；删的是正在用的预设，就把新选中的那张写回输入框。
            if (!_editMode && wasInUse)
            {
                // The new selection may be null, for example after deleting the only Recent entry,
                // and ApplyTemplate then loads the current family's defaults.
                ApplySelectedTemplate(SelectedTemplate);
            }

            // RemoveUserPreset's return value is what the message shows.
            SavedPresetMessage = L.F($"已删除预设：{removed}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or InvalidDataException or NotSupportedException or InvalidOperationException)
        {
            SavedPresetMessage = string.Empty;
            ErrorMessage = L.F($"无法删除预设：{ex.Message}");
        }
    }

    /// <summary>
    /// Each invalid character is replaced one for one, so the result keeps its length and is only
    /// empty for empty input, which gets the 工程 fallback.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return sanitized.Length == 0 ? L.T("工程") : sanitized;
    }
}
