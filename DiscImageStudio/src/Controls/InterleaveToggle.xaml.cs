/*
 * A user control exposing a label, a two-way checked flag and a hint as dependency properties. The
 * label and hint defaults are computed once, when the properties are registered. The hint is
 * copied into the HintSpot child on every change and once at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls;

public partial class InterleaveToggle : UserControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label),
        typeof(string),
        typeof(InterleaveToggle),
        new PropertyMetadata(Localization.L.T("启用 CD-DA 延迟交织")));

    /// <summary>
    /// Binding two-way by default lets a plain XAML binding write the toggle state back to its
    /// source without stating Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
        nameof(IsChecked),
        typeof(bool),
        typeof(InterleaveToggle),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint),
        typeof(string),
        typeof(InterleaveToggle),
        new PropertyMetadata(Localization.L.T("如您在盘片制作时勾选了“启用 CD-DA 延迟交织”，则应勾选该选项。"), (sender, _) => ((InterleaveToggle)sender).UpdateHint()));

    public InterleaveToggle()
    {
        InitializeComponent();
        // The change callback does not fire for the default hint, so the constructor copies it
        // into HintSpot itself; this must come after InitializeComponent, which creates HintSpot.
        UpdateHint();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    private void UpdateHint() => HintSpot.Hint = Hint;
}
