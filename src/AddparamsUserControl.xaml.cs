/*
 * Filters keystrokes in the dialog's numeric text boxes, then clamps and reformats their values
 * when the routed-event handlers run. Three check_bounds variants parse with en-US rules, clamp to
 * fixed ranges and write back invariant-culture text. An empty box becomes the lower bound, or
 * zero when that bound is negative. The _is_init flag stays false until InitializeComponent
 * returns, so these checks do nothing while the XAML is loading. The combo box handler shows or
 * hides the tCJ row by the selected compensation mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;

namespace bl_test
{
    /// <summary>
    /// Interaction logic for AddparamsUserControl.xaml
    /// </summary>
    public partial class AddparamsUserControl : UserControl
    {
        public AddparamsUserControl()
        {
            InitializeComponent();
            // Any check_bounds call raised during InitializeComponent sees false and leaves the
            // text as loaded.
            _is_init = true;
        }

        /// <summary>
        /// Used for the integer boxes: allows only digits and '-'.
        /// </summary>
        private void digit_preview_t1(object sender, TextCompositionEventArgs e)
        {
            // Each chunk of typed text must be exactly one such character. Setting Handled blocks
            // the input. Position is not checked, so "1-2" can be typed, and the text may still
            // fail to parse later.
            Regex regex = new Regex(@"^[0-9-]$");
            Match match = regex.Match(e.Text);
            if (!match.Success) { e.Handled = true; }
        }

        /// <summary>
        /// Same filter as digit_preview_t1, but also allows a decimal point.
        /// </summary>
        private void digit_preview(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9.-]$");
            Match match = regex.Match(e.Text);
            if (!match.Success) { e.Handled = true; }
        }

        private void te7_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            // Compensation modes 0 and 2 hide the tCJ row. Hiding it keeps its value and does
            // not change the grid layout.
            if (cb.SelectedIndex == 0 || cb.SelectedIndex == 2)
            {
                tb8.Visibility = Visibility.Hidden;
                te8.Visibility = Visibility.Hidden;
            }
            else
            {
                tb8.Visibility = Visibility.Visible;
                te8.Visibility = Visibility.Visible;
            }
        }

        private void digit_preview_r0(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9.-]$");
            Match match = regex.Match(e.Text);
            if (!match.Success) { e.Handled = true; }
        }

        /// <summary>
        /// Two-decimal variant, used by the U1 and U2 boxes. Example for U1 (-9.99..80): empty
        /// gives "0.00", "100" gives "80.00", "1.2.3" gives "1.23".
        /// </summary>
        private void check_bounds2(TextBox tb, float val_min, float val_max)
        {
            if (!_is_init) return;
            if (tb.Text.Length == 0)
            {
                if (val_min < 0.0F) val_min = 0.0F;
                tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.00}", val_min);
            }
            else
            {
                int dp_count = 0;
                for (int i = 0; i < tb.Text.Length; i++)
                {
                    if (tb.Text[i] == '.')
                    {
                        if (dp_count > 0)
                        {
                            tb.Text = tb.Text.Remove(i, 1);
                            break;
                        }
                        dp_count += 1;
                    }
                }

                float val = 0.0F;
                // TryParse with NumberStyles.Any accepts '.' as the decimal point. If parsing
                // fails, the text is left unchanged.
                if (float.TryParse(tb.Text, NumberStyles.Any, new CultureInfo("en-US"), out val))
                {
                    if (val > val_max) { val = val_max; }
                    else if (val < val_min) { val = val_min; }

                    tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.00}", val);
                }

            }
        }

        /// <summary>
        /// One-decimal copy of check_bounds2. Example for tCJ (-100..1000): "-150" becomes
        /// "-100.0". An empty r0 box becomes "10.0" because its minimum is positive.
        /// </summary>
        private void check_bounds(TextBox tb, float val_min, float val_max)
        {
            if (!_is_init) return;
            if (tb.Text.Length == 0)
            {
                if (val_min < 0.0F) val_min = 0.0F;
                tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val_min);
            }
            else
            {
                int dp_count = 0;
                for (int i = 0; i < tb.Text.Length; i++)
                {
                    if (tb.Text[i] == '.')
                    {
                        if (dp_count > 0)
                        {
                            tb.Text = tb.Text.Remove(i, 1);
                            break;
                        }
                        dp_count += 1;
                    }
                }

                float val = 0.0F;
                if (float.TryParse(tb.Text, NumberStyles.Any, new CultureInfo("en-US"), out val))
                {
                    if (val > val_max) { val = val_max; }
                    else if (val < val_min) { val = val_min; }

                    tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val);
                }

            }
        }

        /// <summary>
        /// Integer variant, used by the U_t boxes (-999..9999). Unlike the float variants, it
        /// replaces unparsable text.
        /// </summary>
        private void check_bounds_t(TextBox tb, int val_min, int val_max)
        {
            if (!_is_init) return;
            if (tb.Text.Length == 0)
            {
                if (val_min < 0.0F) val_min = 0;
                tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0}", val_min);
            }
            else 
            {
                int val = 0;
                // NumberStyles.Any also accepts a trailing sign, so "5-" becomes "-5".
                if (int.TryParse(tb.Text, NumberStyles.Any, new CultureInfo("en-US"), out val))
                {
                    if (val > val_max) { val = val_max; }
                    else if (val < val_min) {val = val_min;}                  
                    tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0}", val);
                }
                else {
                    // Text that is only "-", or too long for an int such as "99999999999", is
                    // reset to "0" for these boxes.
                    if (val_min < 0.0F) val_min = 0;
                    tb.Text = String.Format(CultureInfo.InvariantCulture, "{0:0}", val_min);
                }
            }
        }

        private void r0_changed(object sender, RoutedEventArgs e)
        {
            check_bounds(sender as TextBox, 10.0F, 150.0F);
        }

        private void tCJ_changed(object sender, RoutedEventArgs e)
        {
            check_bounds(sender as TextBox, -100.0F, 1000.0F);
        }

        private void U1_changed(object sender, RoutedEventArgs e)
        {
            check_bounds2(sender as TextBox, -9.99F, 80.0F);
        }

        private void U_t1_changed(object sender, RoutedEventArgs e)
        {
            check_bounds_t(sender as TextBox, -999, 9999);
        }

        private void U2_changed(object sender, RoutedEventArgs e)
        {
            check_bounds2(sender as TextBox, -9.99F, 80.0F);
        }

        private void U_t2_changed(object sender, RoutedEventArgs e)
        {
            check_bounds_t(sender as TextBox, -999, 9999);
        }

        private void U_lo_changed(object sender, RoutedEventArgs e)
        {
            check_bounds(sender as TextBox, 0.0F, 25.0F);
        }

        private void J_lo_changed(object sender, RoutedEventArgs e)
        {
            check_bounds(sender as TextBox, 0.0F, 4.0F);
        }

        /// <summary>
        /// Set only by the constructor. It is read first by each check_bounds variant.
        /// </summary>
        private bool _is_init = false;
    }
}
