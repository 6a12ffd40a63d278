/*
 * Shows or collapses its content based on two boolean dependency properties. Visibility is
 * recomputed whenever either property changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls
{
    /// <summary>
    /// Reveals its content when <see cref="IsOpen"/> differs from
    /// <see cref="Inverted"/>; otherwise collapses it.
    /// </summary>
    public class VisibilityGate : ContentControl
    {
        /// <summary>
        /// Changes to either property, from a binding or a direct set, go through the same callback
        /// that recomputes Visibility.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(
                nameof(IsOpen),
                typeof(bool),
                typeof(VisibilityGate),
                new PropertyMetadata(false, static (sender, _) =>
                    ((VisibilityGate)sender).UpdateVisibility()));

        public static readonly DependencyProperty InvertedProperty =
            DependencyProperty.Register(
                nameof(Inverted),
                typeof(bool),
                typeof(VisibilityGate),
                new PropertyMetadata(false, static (sender, _) =>
                    ((VisibilityGate)sender).UpdateVisibility()));

        public VisibilityGate()
        {
            // Change callbacks do not fire for default values. Calling this here applies the
            // initial false/false state, which collapses the control.
            UpdateVisibility();
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public bool Inverted
        {
            get => (bool)GetValue(InvertedProperty);
            set => SetValue(InvertedProperty, value);
        }

        private void UpdateVisibility()
        {
            // Inverted flips the sense. IsOpen true with Inverted false shows the content, and
            // IsOpen false with Inverted true shows it too. Equal values collapse it.
            Visibility = (IsOpen != Inverted)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
