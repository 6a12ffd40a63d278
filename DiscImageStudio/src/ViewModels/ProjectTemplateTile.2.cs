/*
 * A project library card record whose computed properties supply the family label, the user-preset
 * badge visibility and the icon name for binding.
 */
using System.Windows;
using DiscImageStudio.Core;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// 项目库里的一张卡片。<see cref="PresetId"/> 为 null 代表“新建项目”——不是真的
/// 预设，而是 UI 上代表“从空白开始”的那张特殊卡片。
/// </summary>
public sealed record ProjectTemplateTile(string? PresetId, string Title, string Detail, OpticalDiscFamily Family)
{
    public string FamilyLabel => Family switch
    {
        OpticalDiscFamily.Dvd => "DVD",
        OpticalDiscFamily.BluRay => "BD",
        _ => "CD",
    };

    /// <summary>
    /// True only for ids that start with user- under ordinal comparison; a null id, as on the
    /// new-project card, gives false.
    /// </summary>
    public bool IsUserPreset => PresetId?.StartsWith("user-", StringComparison.Ordinal) == true;

    public Visibility UserBadgeVisibility => IsUserPreset ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// 图标用家族本身决定，和预设名无关。
    /// </summary>
    public string IconKind => PresetId is null ? "FilePlus"
        : Family switch
        {
            OpticalDiscFamily.Dvd => "Disc2",
            OpticalDiscFamily.BluRay => "Disc3",
            _ => "Disc",
        };
}
