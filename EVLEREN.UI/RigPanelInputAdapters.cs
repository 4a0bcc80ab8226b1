using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVLEREN.UI
{
    /// <summary>
    /// Reads values typed into rig detail panel boxes.
    /// </summary>
    public static class RigDetailPanelTextCommitAdapter
    {
        /// <summary>
        /// Takes the leading number of the text ("0,65", "1.2 x", "60 %", "-3 dB"), with either a
        /// decimal point or a decimal comma; what follows it is returned as the unit.
        /// </summary>
        public static bool TryParsePanelText(string text, out double value, out string unit)
        {
            value = 0.0;
            unit = string.Empty;
            string t = (text ?? string.Empty).Trim();
            int end = 0;
            while (end < t.Length && (char.IsDigit(t[end]) || t[end] == '.' || t[end] == ',' || (end == 0 && (t[end] == '-' || t[end] == '+'))))
                end++;
            string number = t.Substring(0, end).Replace(',', '.');
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0.0;
                return false;
            }

            unit = t.Substring(end).Trim();
            return true;
        }

        /// <summary>
        /// Clamps to the range and rounds to two decimals.
        /// </summary>
        public static double ClampAndRound(double value, double minimum, double maximum)
        {
            if (double.IsNaN(value))
                value = minimum;
            return Math.Round(Math.Max(minimum, Math.Min(maximum, value)), 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Clicks on a panel slider's track, away from its thumb.
    /// </summary>
    public static class RigDetailPanelTrackClickAdapter
    {
        /// <summary>
        /// The direction (+1 or -1) from the slider's value toward the clicked point of the track.
        /// A press on the thumb, or exactly at the value, is not a track click.
        /// </summary>
        public static bool TryGetTrackClickDirection(Slider slider, MouseButtonEventArgs e, Func<DependencyObject, bool> isInsideThumb, out int direction, out string clickedValue)
        {
            direction = 0;
            clickedValue = string.Empty;
            if (slider == null || e == null || slider.ActualWidth <= 0 || slider.ActualHeight <= 0)
                return false;
            if (isInsideThumb != null && isInsideThumb(e.OriginalSource as DependencyObject))
                return false;

            Point p = e.GetPosition(slider);
            double fraction = slider.Orientation == Orientation.Horizontal ? p.X / slider.ActualWidth : 1.0 - (p.Y / slider.ActualHeight);
            if (slider.IsDirectionReversed)
                fraction = 1.0 - fraction;
            double value = slider.Minimum + Math.Max(0.0, Math.Min(1.0, fraction)) * (slider.Maximum - slider.Minimum);
            clickedValue = value.ToString("0.###", CultureInfo.InvariantCulture);
            direction = value > slider.Value ? 1 : value < slider.Value ? -1 : 0;
            return direction != 0;
        }

        public static bool IsRepeatStillPressed()
        {
            return Mouse.LeftButton == MouseButtonState.Pressed;
        }
    }

    /// <summary>
    /// Mouse-wheel nudges on panel inputs.
    /// </summary>
    public static class RigDetailPanelWheelAdapter
    {
        /// <summary>
        /// Wheel handlers on every input, handled events included, so a box's own scrolling does not
        /// swallow the nudge.
        /// </summary>
        public static bool TryInstallWheelHandlers(UIElement[] inputs, MouseWheelEventHandler handler, out string outcome)
        {
            int count = 0;
            foreach (UIElement input in (inputs ?? new UIElement[0]).Where(i => i != null))
            {
                input.AddHandler(UIElement.PreviewMouseWheelEvent, handler, true);
                count++;
            }

            outcome = count + " inputs";
            return count > 0 && handler != null;
        }

        /// <summary>
        /// One notch up is +1, down is -1. The step is 0.05; Shift makes it 0.01, Ctrl 0.1.
        /// </summary>
        public static bool TryGetWheelNudge(MouseWheelEventArgs e, out int direction, out double step, out string kind)
        {
            direction = 0;
            step = 0.05;
            kind = "wheel";
            if (e == null || e.Delta == 0)
                return false;
            direction = e.Delta > 0 ? 1 : -1;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                step = 0.01;
                kind = "fine wheel";
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                step = 0.1;
                kind = "coarse wheel";
            }

            return true;
        }
    }

    /// <summary>
    /// Routes the FOV inputs' changes and wheel turns to the host's handlers.
    /// </summary>
    public static class RigFovInputSurfaceInteractionAdapter
    {
        /// <summary>
        /// Wires every input inside the surface, each with itself as sender: text boxes report edits
        /// and, on losing focus, a committed setting; toggles report a committed setting; combo
        /// boxes their selection and sliders their value.
        /// </summary>
        public static bool TryInstallInputHandlers(
            DependencyObject surface,
            TextChangedEventHandler textChanged,
            RoutedEventHandler settingChanged,
            SelectionChangedEventHandler selectionChanged,
            RoutedPropertyChangedEventHandler<double> sliderChanged,
            out string outcome)
        {
            if (surface == null)
            {
                outcome = "no input surface";
                return false;
            }

            int count = 0;
            foreach (object item in Inputs(surface))
            {
                count++;
                switch (item)
                {
                    case TextBox box:
                        box.TextChanged += textChanged;
                        box.LostFocus += settingChanged;
                        break;
                    case ToggleButton toggle:
                        toggle.Click += settingChanged;
                        break;
                    case Selector selector:
                        selector.SelectionChanged += selectionChanged;
                        break;
                    case RangeBase range:
                        range.ValueChanged += sliderChanged;
                        break;
                    default:
                        count--;
                        break;
                }
            }

            outcome = count + " inputs";
            return true;
        }

        public static bool TryInstallWheelHandlers(UIElement surface, UIElement eyeMarker, MouseWheelEventHandler handler, out string outcome)
        {
            if (surface == null || handler == null)
            {
                outcome = "no input surface";
                return false;
            }

            surface.AddHandler(UIElement.PreviewMouseWheelEvent, handler, true);
            outcome = eyeMarker == null ? "inputs" : "inputs; the eye marker has its own wheel handler";
            return true;
        }

        private static System.Collections.Generic.IEnumerable<object> Inputs(DependencyObject parent)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                yield return child;
                if (child is DependencyObject node && !(child is TextBox) && !(child is Selector) && !(child is RangeBase))
                {
                    foreach (object nested in Inputs(node))
                        yield return nested;
                }
            }
        }
    }
}
