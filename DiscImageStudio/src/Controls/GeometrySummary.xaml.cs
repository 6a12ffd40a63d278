/*
 * A summary panel shows a title, optional details and note text, and an edit button. The default
 * title and label are localised once, when the static metadata is built. Most property changes
 * rerun UpdateVisuals, which rewrites every element; a label change only sets the button content.
 */
using DiscImageStudio.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DiscImageStudio.Controls;

public partial class GeometrySummary : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(GeometrySummary),
        new PropertyMetadata(L.T("盘片几何"), (sender, _) => ((GeometrySummary)sender).UpdateVisuals()));

    public static readonly DependencyProperty DetailsProperty = DependencyProperty.Register(
        nameof(Details), typeof(string), typeof(GeometrySummary),
        new PropertyMetadata(string.Empty, (sender, _) => ((GeometrySummary)sender).UpdateVisuals()));

    public static readonly DependencyProperty NoteProperty = DependencyProperty.Register(
        nameof(Note), typeof(string), typeof(GeometrySummary),
        new PropertyMetadata(string.Empty, (sender, _) => ((GeometrySummary)sender).UpdateVisuals()));

    public static readonly DependencyProperty EditCommandProperty = DependencyProperty.Register(
        nameof(EditCommand), typeof(ICommand), typeof(GeometrySummary),
        new PropertyMetadata(null, (sender, _) => ((GeometrySummary)sender).UpdateVisuals()));

    public static readonly DependencyProperty EditCommandParameterProperty = DependencyProperty.Register(
        nameof(EditCommandParameter), typeof(object), typeof(GeometrySummary),
        new PropertyMetadata(null, (sender, _) => ((GeometrySummary)sender).UpdateVisuals()));

    /// <summary>
    /// The label callback writes only the button content instead of rerunning UpdateVisuals.
    /// </summary>
    public static readonly DependencyProperty EditLabelProperty = DependencyProperty.Register(
        nameof(EditLabel), typeof(string), typeof(GeometrySummary),
        new PropertyMetadata(L.T("编辑…"), (sender, args) => ((GeometrySummary)sender).EditButton.Content = args.NewValue));

    public GeometrySummary()
    {
        InitializeComponent();
        // Defaults, including the localised label, reach the elements only through this call,
        // since change callbacks don't fire for defaults.
        UpdateVisuals();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Details
    {
        get => (string)GetValue(DetailsProperty);
        set => SetValue(DetailsProperty, value);
    }

    public string Note
    {
        get => (string)GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    public ICommand? EditCommand
    {
        get => (ICommand?)GetValue(EditCommandProperty);
        set => SetValue(EditCommandProperty, value);
    }

    public object? EditCommandParameter
    {
        get => GetValue(EditCommandParameterProperty);
        set => SetValue(EditCommandParameterProperty, value);
    }

    public string EditLabel
    {
        get => (string)GetValue(EditLabelProperty);
        set => SetValue(EditLabelProperty, value);
    }

    private void UpdateVisuals()
    {
        TitleText.Text = Title;
        DetailsText.Text = Details;
        // Blank details or notes collapse their text; the note is shown in the PitchText element.
        DetailsText.Visibility = string.IsNullOrWhiteSpace(Details) ? Visibility.Collapsed : Visibility.Visible;
        PitchText.Text = Note;
        PitchText.Visibility = string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
        EditButton.Content = EditLabel;
        EditButton.Command = EditCommand;
        EditButton.CommandParameter = EditCommandParameter;
        // Visibility depends only on the command, so a blank label still shows the button.
        EditButton.Visibility = EditCommand is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
