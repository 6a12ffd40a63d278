/*
 * An Expander that adds a step number, a title and a state for its template to display, with no
 * logic of its own. The static constructor makes WPF look up a default style keyed by StepCard
 * instead of reusing Expander's.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls;

public class StepCard : Expander
{
    /// <summary>
    /// The default is 1, and no range is enforced, so zero or negative numbers are stored as given.
    /// </summary>
    public static readonly DependencyProperty StepNumberProperty =
        DependencyProperty.Register(nameof(StepNumber), typeof(int), typeof(StepCard),
            new PropertyMetadata(1));

    /// <summary>
    /// The empty-string default keeps bindings from seeing null unless a caller sets null.
    /// </summary>
    public static readonly DependencyProperty StepTitleProperty =
        DependencyProperty.Register(nameof(StepTitle), typeof(string), typeof(StepCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(StepCardState), typeof(StepCard),
            new PropertyMetadata(StepCardState.Pending));

    static StepCard()
    {
        // Without this override, the control would keep Expander's default template and none of
        // the added properties would appear.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StepCard),
            new FrameworkPropertyMetadata(typeof(StepCard)));
    }

    public int StepNumber
    {
        get => (int)GetValue(StepNumberProperty);
        set => SetValue(StepNumberProperty, value);
    }

    public string StepTitle
    {
        get => (string)GetValue(StepTitleProperty);
        set => SetValue(StepTitleProperty, value);
    }

    public StepCardState State
    {
        get => (StepCardState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }
}
