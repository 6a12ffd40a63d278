namespace DiscImageStudio.ViewModels;

using System;
using System.Windows;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

/// <summary>
/// One tile shown on the user-facing <b>Create From Template</b> surface: a preset's id, title, detail,
/// disc family and optional contributor, plus the presentation helpers the tile binds to.
/// </summary>
public sealed record ProjectTemplateTile(string? PresetId, string Title, string Detail, OpticalDiscFamily Family, string? Contributor = null)
{
    /// <summary>The family's short chip-row label (DVD / BD / CD).</summary>
    public string FamilyLabel => this.Family switch
    {
        OpticalDiscFamily.Dvd => "DVD",
        OpticalDiscFamily.BluRay => "BD",
        _ => "CD",
    };

    /// <summary>
    /// True when PresetId begins with "user-".
    /// </summary>
    public bool IsUserPreset => this.PresetId?.StartsWith("user-", StringComparison.Ordinal) == true;

    /// <summary>
    /// True when the preset carries a non-empty Contributor attribution.
    /// </summary>
    public bool HasContributor => !string.IsNullOrWhiteSpace(this.Contributor);

    /// <summary>Visibility for the Contributor badge: shown only when HasContributor is true.</summary>
    public Visibility ContributorVisibility => this.HasContributor ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Tooltip text for the contributor badge: "<c>贡献者：&lt;name&gt;</c>".</summary>
    public string ContributorToolTip => L.F($"贡献者：{this.Contributor}");

    /// <summary>Badge visibility: shown only for user presets.</summary>
    public Visibility UserBadgeVisibility => this.IsUserPreset ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The per-family disc glyph: <c>"FilePlus"</c> when there is no preset, else <c>"Disc2"</c> (DVD) / <c>"Disc3"</c> (BD) / <c>"Disc"</c> (CD).</summary>
    public string IconKind => this.PresetId == null ? "FilePlus" : this.Family switch
    {
        OpticalDiscFamily.Dvd => "Disc2",
        OpticalDiscFamily.BluRay => "Disc3",
        _ => "Disc",
    };
}
