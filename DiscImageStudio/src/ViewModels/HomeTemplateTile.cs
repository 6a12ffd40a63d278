using System.Windows;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using MahApps.Metro.IconPacks;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// One template tile on Home: the blank project or a preset of one family. The blank tile has no
/// preset id; the shell's new-project flow lets the user pick the family.
/// </summary>
public sealed record HomeTemplateTile(
    string? PresetId,
    string Title,
    string FamilyLabel,
    PackIconLucideKind Icon,
    OpticalDiscFamily Family,
    bool IsBlank,
    string? Contributor)
{
    /// <summary>Built under the current language, like the preset tiles.</summary>
    public static HomeTemplateTile CreateBlank()
        => new(null, L.T("空白工程"), L.T("从默认参数开始"), PackIconLucideKind.FilePlus, OpticalDiscFamily.Cd, IsBlank: true, null);

    /// <summary>The contributor line shows only for presets that name one.</summary>
    public Visibility ContributorVisibility => string.IsNullOrWhiteSpace(Contributor) ? Visibility.Collapsed : Visibility.Visible;

    public string ContributorText => L.F($"贡献者：{Contributor}");
}
