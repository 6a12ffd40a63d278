using System.Reflection;

namespace DiscImageStudio.ViewModels;

/// <summary>Product name and version for the About window, read from the program's assembly.</summary>
public sealed class AboutViewModel
{
    public AboutViewModel()
    {
        Assembly assembly = typeof(AboutViewModel).Assembly;
        ProductName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name ?? string.Empty;
        // The informational version may carry a "+commit" suffix from the build; only the
        // version itself is shown.
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        Version = version?.Split('+')[0] ?? assembly.GetName().Version?.ToString() ?? string.Empty;
    }

    public string ProductName { get; }
    public string Version { get; }
}
