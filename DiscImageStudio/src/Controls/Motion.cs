/*
 * Shared animation timings of 150, 200 and 250 ms plus a cubic ease-out curve; Marquee uses the
 * curve for its key frames.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace DiscImageStudio.Controls;

/// <summary>
/// 卡片微交互所用的复用动画参数。
/// </summary>
internal static class Motion
{
    public static readonly Duration Fast = new(TimeSpan.FromMilliseconds(150));

    public static readonly Duration Base = new(TimeSpan.FromMilliseconds(200));

    public static readonly Duration Slow = new(TimeSpan.FromMilliseconds(250));

    public static IEasingFunction EaseOut { get; } = new CubicEase { EasingMode = EasingMode.EaseOut };
}
