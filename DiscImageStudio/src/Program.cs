namespace DiscImageStudio;

/// <summary>
/// Entry point. There is no App.xaml, so WPF generates no Main; AppHost builds the application in
/// code.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main() => AppHost.Run();
}
