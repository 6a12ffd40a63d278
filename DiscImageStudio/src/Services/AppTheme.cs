/*
 * Selectable application themes: Dark, Light or System, numbered 0 to 2.
 */
namespace DiscImageStudio.Services
{
    public enum AppTheme
    {
        Dark = 0,
        Light = 1,
        System = 2,
    }
}
