/*
 * Shows the toast list and plays an exit animation on a toast's card when that toast closes. The
 * constructor subscribes to the item generator's status changes. Each time generation reports
 * ContainersGenerated, HookExitAnimations walks the realized containers and attaches one Closed
 * handler per toast. A set of already-hooked toasts keeps repeated scans from adding duplicates.
 * The close button's click calls Close on the toast bound to it, and a Closed event from a hooked
 * toast then runs PlayExit on that toast's presenter.
 */
using DiscImageStudio.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiscImageStudio.Controls
{
    /// <summary>
    /// The notification stack. Hosts <see cref="ToastItem"/> containers and
    /// plays a one-shot fade/slide exit when a toast is closed.
    /// </summary>
    public partial class ToastHost : UserControl
    {
        /// <summary>
        /// Shared by both exit animations, so the fade and the slide finish together.
        /// </summary>
        private static readonly Duration ExitDuration = new(TimeSpan.FromMilliseconds(200));
        /// <summary>
        /// Toasts that already have a Closed handler. Add returns false for these, so later scans
        /// skip them. Entries are never removed here.
        /// </summary>
        private readonly HashSet<ToastItem> _exitHooked = new();

        public ToastHost()
        {
            InitializeComponent();

            // Containers are realized lazily; re-scan whenever generation
            // settles so Closed is always hooked before a toast can close.
            ToastList.ItemContainerGenerator.StatusChanged += (_, _) => HookExitAnimations();
        }

        private void CloseToast_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose sender is not a FrameworkElement bound to a ToastItem do nothing.
            if (sender is FrameworkElement { DataContext: ToastItem toast })
            {
                toast.Close();
            }
        }

        private void HookExitAnimations()
        {
            // Before generation completes, containers may not exist yet. Scanning waits for
            // ContainersGenerated, and a later status change triggers it again.
            if (ToastList.ItemContainerGenerator.Status !=
                GeneratorStatus.ContainersGenerated)
            {
                return;
            }

            for (int i = 0; i < ToastList.Items.Count; i++)
            {
                if ((ToastList.ItemContainerGenerator.ContainerFromIndex(i)
                        is not ContentPresenter presenter) ||
                    presenter.DataContext is not ToastItem toast ||
                    !_exitHooked.Add(toast))
                {
                    continue;
                }

                // The lambda captures this presenter, so the exit plays on the container that was
                // realized when the hook was made.
                toast.Closed += (_, _) => PlayExit(presenter);
            }
        }

        private static void PlayExit(ContentPresenter presenter)
        {
            // Looks up the element named ToastCard in the presenter's template. If there is no
            // template or no Border by that name, nothing animates.
            if (presenter.ContentTemplate?.FindName("ToastCard", presenter)
                    is not Border card)
            {
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };

            if (card.RenderTransform is TranslateTransform translate)
            {
                // Glide toward the right edge as the card fades out.
                translate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, 24, ExitDuration) { EasingFunction = ease });
            }

            // With the ease-in curve, both changes start slowly and speed up: opacity goes from 1
            // to 0 while X goes from 0 to 24, over the same 200 ms.
            card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, ExitDuration) { EasingFunction = ease });
        }
    }
}
