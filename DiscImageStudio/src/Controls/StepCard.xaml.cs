/*
 * An Expander subclass that adds a step number, a title and a state as dependency properties. The
 * static constructor points DefaultStyleKey at StepCard, so the control takes its look from a
 * theme style keyed by this type instead of the plain Expander style.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls;

public class StepCard : Expander
{
    /// <summary>
    /// Defaults are number 1, an empty title and the Pending state. None of these properties
    /// registers a change callback, so changes reach the view only through whatever binds to them.
    /// </summary>
    public static readonly DependencyProperty StepNumberProperty =
        DependencyProperty.Register(nameof(StepNumber), typeof(int), typeof(StepCard), new PropertyMetadata(1));

    public static readonly DependencyProperty StepTitleProperty =
        DependencyProperty.Register(nameof(StepTitle), typeof(string), typeof(StepCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(StepCardState), typeof(StepCard), new PropertyMetadata(StepCardState.Pending));

    static StepCard()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StepCard), new FrameworkPropertyMetadata(typeof(StepCard)));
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
