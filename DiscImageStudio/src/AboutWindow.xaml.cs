/*
 * Shows the about dialog bound to the given view model, applying window corners once its native
 * window exists.
 */
using System.Windows;

using DiscImageStudio.ViewModels;

namespace DiscImageStudio;

public partial class AboutWindow : Window
{
    public AboutWindow( AboutViewModel viewModel )
    {
        InitializeComponent( );
        DataContext = viewModel;
        SourceInitialized += ( _, _ ) => WindowCorners.Apply( this );
    }
}
