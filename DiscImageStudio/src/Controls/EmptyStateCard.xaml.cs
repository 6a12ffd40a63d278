/*
 * A card shows an icon, a title, a description and an optional action button. Every dependency
 * property shares one change callback that reruns UpdateVisuals, which copies all current values
 * into the named XAML elements and sets each element's visibility, so any single change refreshes
 * the whole card.
 */
using MahApps.Metro.IconPacks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DiscImageStudio.Controls;

public partial class EmptyStateCard : UserControl
{
    /// <summary>
    /// The default icon is a raw enum value; as with the other properties, changing it reruns
    /// UpdateVisuals.
    /// </summary>
    public static readonly DependencyProperty IconKindProperty = DependencyProperty.Register(
        nameof(IconKind), typeof(PackIconLucideKind), typeof(EmptyStateCard),
        new PropertyMetadata((PackIconLucideKind)514, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(EmptyStateCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(EmptyStateCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public static readonly DependencyProperty ActionLabelProperty = DependencyProperty.Register(
        nameof(ActionLabel), typeof(string), typeof(EmptyStateCard),
        new PropertyMetadata(string.Empty, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
        nameof(ActionCommand), typeof(ICommand), typeof(EmptyStateCard),
        new PropertyMetadata(null, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public static readonly DependencyProperty ActionCommandParameterProperty = DependencyProperty.Register(
        nameof(ActionCommandParameter), typeof(object), typeof(EmptyStateCard),
        new PropertyMetadata(null, (sender, _) => ((EmptyStateCard)sender).UpdateVisuals()));

    public EmptyStateCard()
    {
        InitializeComponent();
        // Change callbacks don't fire for default values, and the named elements exist only after
        // InitializeComponent, so this call is what first applies the defaults.
        UpdateVisuals();
    }

    public PackIconLucideKind IconKind
    {
        get => (PackIconLucideKind)GetValue(IconKindProperty);
        set => SetValue(IconKindProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string ActionLabel
    {
        get => (string)GetValue(ActionLabelProperty);
        set => SetValue(ActionLabelProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public object? ActionCommandParameter
    {
        get => GetValue(ActionCommandParameterProperty);
        set => SetValue(ActionCommandParameterProperty, value);
    }

    private void UpdateVisuals()
    {
        IconHost.Kind = IconKind;
        TitleText.Text = Title;
        // A null, empty or whitespace-only title collapses its text so it takes no layout space.
        TitleText.Visibility = string.IsNullOrWhiteSpace(Title) ? Visibility.Collapsed : Visibility.Visible;
        DescriptionText.Text = Description;
        // The description follows the same rule as the title.
        DescriptionText.Visibility = string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;
        ActionButton.Content = ActionLabel;
        ActionButton.Command = ActionCommand;
        ActionButton.CommandParameter = ActionCommandParameter;
        // The button needs both a command and a non-blank label; e.g. label "Open" with a null
        // command stays hidden.
        ActionButton.Visibility = ActionCommand is not null && !string.IsNullOrWhiteSpace(ActionLabel)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
