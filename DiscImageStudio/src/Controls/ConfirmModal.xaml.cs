using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.IconPacks;

namespace DiscImageStudio.Controls;

/// <summary>
/// A local in-window confirmation modal used for DESTRUCTIVE operations, in place of a native <c>MessageBox</c>.
/// <see cref="ShowAsync"/> raises the overlay and resolves with the user's answer through a
/// <see cref="TaskCompletionSource{TResult}"/>; Cancel / Escape resolve <c>false</c>. Only one confirmation
/// can be outstanding at a time.
/// </summary>
public partial class ConfirmModal : System.Windows.Controls.UserControl
{
    /// <summary>The outstanding two-way confirmation, or <c>null</c> when idle.</summary>
    private TaskCompletionSource<bool>? _pending;

    /// <summary>The outstanding three-way choice, or <c>null</c> when idle.</summary>
    private TaskCompletionSource<bool?>? _pendingThreeWay;

    /// <summary>Initializes the modal and wires the IsVisible focus hook.</summary>
    public ConfirmModal()
    {
        InitializeComponent();
        Root.IsVisibleChanged += (_, args) =>
        {
            // Focus is deferred to Input priority because the buttons are not focusable until
            // layout makes the overlay visible; Cancel gets it so Enter never confirms by default.
            if (args.NewValue is true)
                Dispatcher.BeginInvoke(() => CancelButton.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary><c>true</c> while a confirmation is outstanding.</summary>
    internal bool IsOpen => _pending != null || _pendingThreeWay != null;

    /// <summary>Shows the two-way confirmation and resolves with <c>true</c> when the user presses the confirm label.</summary>
    public Task<bool> ShowAsync(string title, string message, string confirmLabel)
    {
        // A second call while one is open throws rather than replacing the task, which would leave
        // the first caller's await unresolved.
        if (_pending != null || _pendingThreeWay != null)
            throw new InvalidOperationException("A confirmation is already pending.");

        TitleText.Text = title;
        MessageText.Text = message;
        HeaderIcon.Kind = PackIconLucideKind.TriangleAlert;
        HeaderIcon.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        ConfirmButton.Content = confirmLabel;
        ConfirmButton.Style = (Style)FindResource("DangerButton");
        NeutralButton.Visibility = Visibility.Collapsed;
        Root.Visibility = Visibility.Visible;

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inside the click
        // handler before Complete has finished.
        _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _pending.Task;
    }

    /// <summary>
    /// Shows a NON-destructive three-way choice. Resolves <c>true</c> (confirm — primary accent), <c>false</c> (the neutral middle button), or <c>null</c> (cancel).
    /// Escape resolves <c>null</c> — never silently <c>false</c>.
    /// </summary>
    public Task<bool?> ShowThreeWayAsync(string title, string message, string confirmLabel, string neutralLabel)
    {
        if (_pending != null || _pendingThreeWay != null)
            throw new InvalidOperationException("A confirmation is already pending.");

        TitleText.Text = title;
        MessageText.Text = message;
        HeaderIcon.Kind = PackIconLucideKind.GitBranch;
        HeaderIcon.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        ConfirmButton.Content = confirmLabel;
        ConfirmButton.Style = (Style)FindResource("PrimaryButton");
        NeutralButton.Content = neutralLabel;
        NeutralButton.Visibility = Visibility.Visible;
        Root.Visibility = Visibility.Visible;

        // Only one of the two sources is ever set at a time, guarded by the check above; Complete
        // relies on that.
        _pendingThreeWay = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _pendingThreeWay.Task;
    }

    /// <summary>Hides the modal and resolves the outstanding task.</summary>
    /// <param name="confirmed">The user's verdict.</param>
    private void Complete(bool? confirmed)
    {
        // Both fields are captured and nulled before resolving, so a continuation that immediately
        // shows another confirmation does not hit the pending check.
        Root.Visibility = Visibility.Collapsed;
        var pending = _pending;
        var pendingThreeWay = _pendingThreeWay;
        _pending = null;
        _pendingThreeWay = null;
        // A two-way caller sees null (Cancel) and false alike as false; only the three-way caller
        // can tell Cancel from the neutral button.
        pending?.TrySetResult(confirmed == true);
        pendingThreeWay?.TrySetResult(confirmed);
    }

    /// <summary>Routes Escape to cancel while a confirmation is outstanding.</summary>
    /// <param name="key">The pressed key.</param>
    public bool HandleKeyDown(Key key)
    {
        if (key != Key.Escape || (_pending == null && _pendingThreeWay == null))
            return false;
        // Escape resolves as cancel while open, and returning true tells the caller the key was
        // consumed; other keys, and any key when idle, are left unhandled.
        Complete(_pendingThreeWay == null ? false : null); // Escape = cancel
        return true;
    }

    /// <summary>Confirm clicked.</summary>
    private void Confirm_Click(object sender, RoutedEventArgs e) => Complete(true);

    /// <summary>Neutral clicked.</summary>
    private void Neutral_Click(object sender, RoutedEventArgs e) => Complete(false);

    /// <summary>Cancel clicked.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Complete(null);
}
