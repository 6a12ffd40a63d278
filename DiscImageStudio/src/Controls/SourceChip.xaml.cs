/*
 * A user control that shows a text label and an optional actions area. A blank Text falls back to
 * a localized default label, which is re-translated when the language changes. A null Actions
 * collapses the actions area.
 */
using System.Windows;
using System.Windows.Controls;
using DiscImageStudio.Localization;

namespace DiscImageStudio.Controls;

public partial class SourceChip : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SourceChip), new PropertyMetadata(string.Empty, static (sender, _) => ((SourceChip)sender).UpdateText()));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(SourceChip), new PropertyMetadata(null, static (sender, _) => ((SourceChip)sender).UpdateActions()));

    public SourceChip()
    {
        InitializeComponent();
        // Both updates run once here because WPF property-changed callbacks fire only on changes,
        // not for the registered default values.
        UpdateText();
        UpdateActions();
        // The handler is removed before it is added, so repeated Loaded events never attach it
        // twice. Unloaded detaches it so the static event stops referencing this control.
        Loaded += (_, _) =>
        {
            UpdateText();
            L.LanguageChanged -= Language_LanguageChanged;
            L.LanguageChanged += Language_LanguageChanged;
        };
        Unloaded += (_, _) => L.LanguageChanged -= Language_LanguageChanged;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    private void Language_LanguageChanged(object? sender, EventArgs e) => UpdateText();

    private void UpdateText()
    {
        // Whitespace-only text counts as empty, so "  " also shows the localized default.
        ChipText.Text = string.IsNullOrWhiteSpace(Text) ? L.T("来自设计页合成图") : Text;
    }

    private void UpdateActions()
    {
        ActionHost.Content = Actions;
        ActionHost.Visibility = Actions is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
