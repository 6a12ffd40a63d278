/*
 * Starts the WPF app: loads saved settings, builds an Application with the saved theme and
 * language, sets the temp-file cache directory, then runs the main window.
 */
using System;
using System.Windows;

using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio;

internal static class AppHost
{
    internal static int Run()
    {
        var settingsStore = new AppSettingsStore();
        var settings = settingsStore.Load();
        var app = CreateApplication( shutdownMode: ShutdownMode.OnMainWindowClose, settings.Theme, settings.Language );
        TempFiles.TryConfigureCacheDirectory( settings.CacheDirectory );

        var window = new MainWindow( settings, settingsStore );
        // Blocks until the application shuts down, which here happens when the main window closes,
        // and returns the exit code.
        return app.Run( window );
    }

    /// <summary>
    /// With no theme or language given, the app follows the system setting for both.
    /// </summary>
    internal static Application CreateApplication( ShutdownMode shutdownMode,
                                                   AppTheme theme = AppTheme.System,
                                                   string language = "system" )
    {
        L.Initialize( language );
        var app = new Application { ShutdownMode = shutdownMode };
        app.Resources.MergedDictionaries.Add( new ResourceDictionary { Source = new Uri( "/Themes/Tokens.xaml", UriKind.Relative ) } );
        ThemeResolver.Apply( app, theme );
        // Controls.xaml is merged last, so its entries take precedence over the token and theme
        // resources in lookups.
        app.Resources.MergedDictionaries.Add( new ResourceDictionary { Source = new Uri( "/Themes/Controls.xaml", UriKind.Relative ) } );
        return app;
    }
}
