using System;
using System.Windows;
using System.Windows.Controls;

namespace DiscImageStudio.Controls
{
    public partial class TonePanel : UserControl
    {
        private const double WideBreakpoint = 520;
        private const double CompactDiscSize = 128;
        private const double WideDiscSize = 200;
        private const double WidePreviewColumn = 240;
        private const double PreviewCardChrome = 22;

        private double? _railHeightBudget;

        /// <summary>
        /// Optional height target for the compact preview.
        /// </summary>
        public double? RailHeightBudget
        {
            get => _railHeightBudget;
            set
            {
                // Equal values, including null to null, skip the relayout.
                if (_railHeightBudget == value)
                {
                    return;
                }

                _railHeightBudget = value;
                UpdateResponsiveLayout();
            }
        }

        public TonePanel()
        {
            InitializeComponent();
            SizeChanged += (_, _) => UpdateResponsiveLayout();
        }

        private void UpdateResponsiveLayout()
        {
            // SizeChanged and the budget setter can both arrive before layout has produced a
            // width. A zero width would yield negative sizes, so this skips until one exists.
            if (ToneLayout is null || ActualWidth <= 0)
            {
                return;
            }

            // The breakpoint is inclusive, so a width of exactly 520 is laid out wide.
            bool wide = ActualWidth >= WideBreakpoint;

            if (wide)
            {
                PreviewColumn.Width = new GridLength(WidePreviewColumn);
                GapColumn.Width = new GridLength(20);
                ControlsColumn.Width = new GridLength(1, GridUnitType.Star);

                Grid.SetRow(ToneControls, 1);
                Grid.SetColumn(ToneControls, 2);
                ToneControls.Margin = new Thickness(0);

                PreviewImageHost.Width = WideDiscSize;
                PreviewImageHost.Height = WideDiscSize;
                Grid.SetRow(PreviewImageHost, 1);
                Grid.SetColumn(PreviewImageHost, 0);
                Grid.SetColumnSpan(PreviewImageHost, 1);
                return;
            }

            // Compact: controls full-width beneath the preview; the preview fills
            // the card width and grows toward the rail budget the parent supplies.
            // The card's own outer height is the PARENT panel's business.
            PreviewColumn.Width = new GridLength(1, GridUnitType.Star);
            // Zero-width gap and controls columns leave the star preview column the whole width.
            GapColumn.Width = new GridLength(0);
            ControlsColumn.Width = new GridLength(0);

            // Controls move to their own row below the preview instead of sharing row 1.
            Grid.SetRow(ToneControls, 2);
            Grid.SetColumn(ToneControls, 0);
            ToneControls.Margin = new Thickness(0, 14, 0, 0);

            Grid.SetRow(PreviewImageHost, 1);
            Grid.SetColumn(PreviewImageHost, 0);
            Grid.SetColumnSpan(PreviewImageHost, 1);

            // Example: a layout width of 300.6 gives floor(278.6) = 278.
            double available = Math.Floor(ToneLayout.ActualWidth - PreviewCardChrome);
            double side = available;

            if (RailHeightBudget is { } budget)
            {
                // Budget the card's outer height: title row + controls row + the
                // card's margin/padding chrome render OUTSIDE the preview slot, so
                // a preview sized to the raw rail value overflows it once they're
                // laid out. Reserve those rows first.
                double reserved = ModuleTitle.ActualHeight +
                                  ModuleTitle.Margin.Top + ModuleTitle.Margin.Bottom +
                                  ToneControls.ActualHeight +
                                  ToneControls.Margin.Top +
                                  PreviewCardChrome;
                // reserved uses heights from the last layout pass. Example: budget 400, reserved
                // 180 gives 220, then min(278, 220) = 220. A budget below reserved + 128 still
                // yields 128.
                side = Math.Min(available,
                               Math.Floor(Math.Max(CompactDiscSize, budget - reserved)));
            }

            // Compact preview is always square and at least 128, even when the available width is
            // smaller.
            PreviewImageHost.Width = Math.Max(CompactDiscSize, side);
            PreviewImageHost.Height = Math.Max(CompactDiscSize, side);
        }
    }
}
