/*
 * Shows a text chip with an optional action area beside it. Changes to Text or Actions are pushed
 * into the ChipText and ActionHost elements by property-changed callbacks. A default value never
 * raises its callback, so the constructor copies both values once after the elements exist.
 */
using System.Windows;
using System.Windows.Controls;
using DiscImageStudio.Localization;

namespace DiscImageStudio.Controls;

/// <summary>Inline chip that names the image source, with optional action content beside it.</summary>
public partial class SourceChip : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SourceChip),
            new PropertyMetadata(L.T("来自设计页合成图"), (d, _) => ((SourceChip)d).ChipText.Text = ((SourceChip)d).Text));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(SourceChip),
            new PropertyMetadata(null, (d, _) => ((SourceChip)d).UpdateActions()));

    public SourceChip()
    {
        InitializeComponent();
        // Without this copy, the default text would never reach ChipText until Text changed.
        ChipText.Text = Text;
        UpdateActions();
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

    private void UpdateActions()
    {
        ActionHost.Content = Actions;
        // A null Actions collapses the host, so no empty space is reserved beside the text.
        ActionHost.Visibility = Actions is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
