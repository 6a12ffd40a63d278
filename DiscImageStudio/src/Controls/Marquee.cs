/*
 * Builds and starts an endlessly repeating horizontal slide on a TranslateTransform: it eases out
 * to -overflow, holds, eases back to 0 and holds again. Stop removes the animation by passing
 * null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiscImageStudio.Controls;

internal static class Marquee
{
    private const double PixelsPerSecond = 30;
    private const double MinimumSeconds = 1.8;
    private const double MaximumSeconds = 12;
    private const double DwellSeconds = 1;
    /// <summary>
    /// Text must exceed the viewport by more than this many pixels to count as overflowing, so tiny
    /// rounding differences do not start a scroll.
    /// </summary>
    internal const double OverflowTolerance = 1;

    internal static void Begin(TranslateTransform target, double overflow)
    {
        // Travel time is overflow at 30 px/s, clamped to 1.8–12 s. For example, 90 px gives 3 s,
        // so one cycle is 3+3+1+1 = 8 s, while 10 px gets the 1.8 s floor.
        var travelTime = TimeSpan.FromSeconds(Math.Clamp(overflow / PixelsPerSecond, MinimumSeconds, MaximumSeconds));
        var dwell = TimeSpan.FromSeconds(DwellSeconds);
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = new Duration(travelTime + travelTime + dwell + dwell),
            RepeatBehavior = RepeatBehavior.Forever,
            KeyFrames =
            {
                new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero), Motion.EaseOut),
                new EasingDoubleKeyFrame(-overflow, KeyTime.FromTimeSpan(travelTime), Motion.EaseOut),
                new LinearDoubleKeyFrame(-overflow, KeyTime.FromTimeSpan(travelTime + dwell)),
                new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(travelTime + travelTime + dwell), Motion.EaseOut),
                new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(travelTime + travelTime + dwell + dwell))
            }
        };
        target.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    internal static void Stop(TranslateTransform? target) => target?.BeginAnimation(TranslateTransform.XProperty, null);
}
