/*
 * Lists coupon rows handed in through Items, and shows an empty line instead when there are none.
 * Copy puts the row's code on the clipboard and, only if that works, swaps the button label for
 * the localized "COPIED" text. A one-shot DispatcherTimer puts the old label back after 1.6
 * seconds. Open sends the row's URL to AppLinkRouter. ShowChrome has no change callback in this
 * class and defaults to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Home "coupons for you" section — one row per coupon with the code, a Copy button
    /// and an Open button. Pure view — the caller hands this card its Items.
    /// </summary>
    public partial class PulseCouponsCard : UserControl
    {
        public PulseCouponsCard()
        {
            InitializeComponent();
        }

        #region Dependency properties

        public static readonly DependencyProperty ShowChromeProperty =
            DependencyProperty.Register(nameof(ShowChrome), typeof(bool), typeof(PulseCouponsCard),
                new PropertyMetadata(true));

        /// <summary>Whether the card draws its own chrome.</summary>
        public bool ShowChrome
        {
            get => (bool)GetValue(ShowChromeProperty);
            set => SetValue(ShowChromeProperty, value);
        }

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseCouponRow>),
                typeof(PulseCouponsCard), new PropertyMetadata(null, OnItemsChanged));

        /// <summary>The rows to show.</summary>
        public IReadOnlyList<PulseCouponRow>? Items
        {
            get => (IReadOnlyList<PulseCouponRow>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        #endregion

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseCouponsCard card) return;

            var rows = e.NewValue as IReadOnlyList<PulseCouponRow>;
            // Rows are bound as given; a null value clears the list.
            card.RowsHost.ItemsSource = rows;

            // A null or zero-length list hides RowsHost and shows EmptyLine; any other list does
            // the reverse.
            var empty = rows == null || rows.Count == 0;
            card.RowsHost.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            card.EmptyLine.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Opens the row's link.</summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: PulseCouponRow row }) return;
            // A blank URL makes Open do nothing.
            if (string.IsNullOrWhiteSpace(row.Url)) return;
            AppLinkRouter.Open(row.Url);
        }

        /// <summary>
        /// Copy-then-confirm — the button trades its label for a short "Copied" hold
        /// before reverting. DataObject with copy:true first, SetText as a fallback.
        /// </summary>
        private static readonly TimeSpan ConfirmationHold = TimeSpan.FromMilliseconds(1600);

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // Needs a row with a non-null, non-empty code; a code made only of whitespace still
            // passes and is copied.
            if (button.DataContext is not PulseCouponRow { Code: { } code } || code.Length == 0) return;
            // If both clipboard attempts fail, the label is left unchanged.
            if (!CopyToClipboard(code)) return;

            // The current content is saved so the timer can restore it.
            var original = button.Content;
            button.Content = LocalizationManager.Instance["COPIED"];

            // DispatcherTimer ticks on the UI thread, so the handler can touch the button;
            // stopping inside Tick makes it fire once.
            var revert = new DispatcherTimer { Interval = ConfirmationHold };
            revert.Tick += (_, _) =>
            {
                revert.Stop();
                button.Content = original;
            };
            revert.Start();
        }

        private static bool CopyToClipboard(string text)
        {
            try
            {
                // copy: true asks the system to keep the data after the application exits. If this
                // throws, SetText is tried, and the method returns false only when both calls
                // throw.
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch
            {
                try { Clipboard.SetText(text); return true; }
                catch { return false; }
            }
        }
    }
}
