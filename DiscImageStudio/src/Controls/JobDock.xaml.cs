/*
 * Shows a job log and a status icon for a ShellViewModel taken from the DataContext. Its log
 * events and property changes are re-subscribed whenever the DataContext changes. Appends and
 * clears reach the text box only while the control is loaded. On load, and when the dock is
 * expanded, the text box is refilled from the full LogText to catch up on missed output. The
 * status icon's shape and brush follow the running and result flags and are redrawn on theme
 * changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DiscImageStudio.Services;
using DiscImageStudio.ViewModels;
using MahApps.Metro.IconPacks;

namespace DiscImageStudio.Controls;

public partial class JobDock : UserControl
{
    private ShellViewModel? _shell;
    /// <summary>
    /// True between Loaded and Unloaded; log events outside that window are dropped, and the next
    /// load restores the full text instead.
    /// </summary>
    private bool _isAttached;

    public JobDock()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachShell();
        Loaded += (_, _) =>
        {
            AttachShell();
            // Removing the handler first keeps repeated Loaded events from attaching the static
            // event handler twice.
            ThemeResolver.Changed -= ThemeResolver_Changed;
            ThemeResolver.Changed += ThemeResolver_Changed;
            LogTextBox.Text = _shell?.LogText ?? string.Empty;
            _isAttached = true;
            UpdateStatusIcon();
            ScrollToEnd();
        };
        Unloaded += (_, _) =>
        {
            ThemeResolver.Changed -= ThemeResolver_Changed;
            _isAttached = false;
        };
    }

    private void ThemeResolver_Changed(object? sender, EventArgs e) => UpdateStatusIcon();

    private void AttachShell()
    {
        // Returning early when the DataContext is the same object keeps the handlers from being
        // attached twice.
        if (ReferenceEquals(_shell, DataContext))
            return;

        if (_shell is not null)
        {
            _shell.LogAppended -= OnLogAppended;
            _shell.LogCleared -= OnLogCleared;
            _shell.PropertyChanged -= OnShellPropertyChanged;
        }

        _shell = DataContext as ShellViewModel;
        if (_shell is not null)
        {
            _shell.LogAppended += OnLogAppended;
            _shell.LogCleared += OnLogCleared;
            _shell.PropertyChanged += OnShellPropertyChanged;
        }
    }

    private void OnLogAppended(string text)
    {
        if (!_isAttached)
            return;
        LogTextBox.AppendText(text);
        ScrollToEnd();
    }

    private void OnLogCleared()
    {
        if (_isAttached)
            LogTextBox.Clear();
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsJobRunning) or nameof(ShellViewModel.JobHasResult) or nameof(ShellViewModel.IsJobDockExpanded))
        {
            UpdateStatusIcon();
            if (e.PropertyName == nameof(ShellViewModel.IsJobDockExpanded) && _shell?.IsJobDockExpanded == true)
            {
                LogTextBox.Text = _shell.LogText;
                ScrollToEnd();
            }
        }
    }

    private void UpdateStatusIcon()
    {
        if (_shell is null)
            return;

        // Running takes precedence over having a result; when neither flag is set the dashed icon
        // and muted brush are shown.
        StatusIcon.Kind = _shell.IsJobRunning
            ? PackIconLucideKind.LoaderCircle
            : _shell.JobHasResult ? PackIconLucideKind.CircleCheck : PackIconLucideKind.CircleDashed;
        StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource(_shell.IsJobRunning
            ? "PrimaryBrush"
            : _shell.JobHasResult ? "SuccessBrush" : "TextMutedBrush");
    }

    /// <summary>
    /// Background priority lets the text box finish layout for the new text before it scrolls, so
    /// the scroll reaches the real end.
    /// </summary>
    private void ScrollToEnd() => Dispatcher.InvokeAsync(LogTextBox.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Background);
}
