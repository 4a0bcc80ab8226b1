/*
 * Drives up to four extra "advanced" slider rows and a traction-control fallback checkbox for the
 * selected effect group(s), and maps prototype handle tags to groups, labels and hints.
 * GetD7AdvancedSettingsForSelection picks the extra settings for a primary group.
 * ConfigureD7AdvancedRow fills one row from the plugin's current value and tags the slider and
 * text box with the property name. Slider moves and typed text both end in
 * RigD7AdvancedSlider_ValueChanged, which writes the plugin through SetD7PluginSettingValue and
 * then refreshes the rest of the panel. The two flags _rigD7ConfiguringAdvancedPanel and
 * _rigD7AdvancedExactTextCommit are shared between these handlers to block re-entry and drag
 * snapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Hides all four advanced rows by passing a null setting to each, which also clears their
        /// Tags so the value handlers ignore them, then hides the empty-state text.
        /// </summary>
        private void ClearD7AdvancedRowsOnly()
        {
            try
            {
                // The row count of 4 matches the four control sets that GetD7AdvancedControls
                // knows about.
                for (int i = 1; i <= 4; i++)
                    ConfigureD7AdvancedRow(i, null);

                if (RigD7AdvancedEmptyText != null)
                    RigD7AdvancedEmptyText.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Builds the advanced settings shown for a selection: only primaryGroup picks which
        /// settings are offered, while both groups can block a property. Any exception is swallowed
        /// and the settings collected so far are returned, so the result is never null.
        /// </summary>
        private List<RigD7AdvancedSetting> GetD7AdvancedSettingsForSelection(string primaryGroup, string secondaryGroup)
        {
            var result = new List<RigD7AdvancedSetting>();
            // Case-insensitive set of property names that must not appear again; it is seeded with
            // the main bindings so an advanced row never repeats the group's main slider.
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Groups with no main binding, such as "Engine" or "Drivetrain", get null here and
                // add nothing to the blocked set.
                var primaryBinding = GetD7BindingForGroup(primaryGroup);
                if (primaryBinding != null && !string.IsNullOrWhiteSpace(primaryBinding.PropertyName))
                    blocked.Add(primaryBinding.PropertyName);

                var secondaryBinding = GetD7BindingForGroup(secondaryGroup);
                if (secondaryBinding != null && !string.IsNullOrWhiteSpace(secondaryBinding.PropertyName))
                    blocked.Add(secondaryBinding.PropertyName);

                // Skips null or unnamed settings and any name already blocked, then blocks the
                // name it adds, so duplicates across both groups collapse to the first one.
                Action<RigD7AdvancedSetting> add = (setting) =>
                {
                    if (setting == null || string.IsNullOrWhiteSpace(setting.PropertyName))
                        return;
                    if (blocked.Contains(setting.PropertyName))
                        return;
                    blocked.Add(setting.PropertyName);
                    result.Add(setting);
                };

                // Groups with no case, such as the brake or ABS groups, and "ClutchEngagement"
                // produce an empty list. The largest case adds three settings, which fits within
                // the four rows.
                switch (primaryGroup ?? string.Empty)
                {
                    case "RoadFeelFront":
                    case "RoadFeelRear":
                        // Speed settings use a 0–500 range with a step of 5, so
                        // ConfigureD7AdvancedRow gives them a SmallChange of 5 and a LargeChange
                        // of 10.
                        add(Adv("RoadFeelBaseToneSpeedKmh", 0, 500, 5, "Low-tone speed", "Sets where road texture starts moving from heavier low-speed rumble toward finer high-speed texture."));
                        add(Adv("RoadFeelFullToneSpeedKmh", 0, 500, 5, "High-tone speed", "Sets where road texture reaches its finer high-speed texture."));
                        break;

                    case "TyreScrubRear":
                    case "TyreScrubFront":
                        add(Adv("TyreScrubMinSpeedKmh", 0, 500, 5, "Min speed", "Keeps Tyre Scrub quiet below this speed to avoid idle or low-speed telemetry noise."));
                        add(Adv("TCGain", 0.25, 2.5, 0.25, "TC gain", "Adjusts traction-control or wheelspin cue strength when telemetry proves real intervention."));
                        break;

                    case "SuspImpactRear":
                    case "SuspImpactFront":
                        add(Adv("SuspImpactPunch", 0.25, 2.5, 0.25, "Impact punch", "Makes sharp suspension events easier or harder to qualify as distinct kerb, bump, landing, or bottoming hits."));
                        add(Adv("SuspImpactBurnoutBoost", 0.25, 2.5, 0.25, "Launch/burnout boost", "Lets launch or burnout suspension events stand out when telemetry supports them; lower if a game over-reports them."));
                        add(Adv("SuspImpactStaticPedalFilter", 0, 2.0, 0.1, "Static pedal filter", "Reduces false suspension hits from pedal-only or low-motion telemetry."));
                        break;

                    case "SuspVibrationFront":
                    case "SuspVibrationRear":
                        add(Adv("SuspVibrationPunch", 0.25, 2.5, 0.25, "Vibration punch", "Makes ongoing suspension motion easier or harder to surface as continuous rumble."));
                        add(Adv("SuspVibrationMinSpeedKmh", 0, 500, 5, "Wake-up speed", "Keeps suspension vibration quiet below this speed to avoid idle or low-speed telemetry noise."));
                        break;

                    case "EngineTyres":
                        add(Adv("ETBlend", 0.5, 1.5, 0.05, "E&T blend", "Balances tyre-led texture against engine/load-led texture in the combined E&T cue."));
                        break;

                    case "Engine":
                    case "Drivetrain":
                        add(Adv("TyreScrubThrottleBleed", 0, 2.0, 0.1, "Throttle bleed", "Higher value lets throttle movement support tyre/load texture when the game’s tyre signal is weak or sparse."));
                        break;

                    case "ClutchEngagement":
                        break;
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds a RigD7AdvancedSetting from its parts in the argument order name, minimum,
        /// maximum, step, label, hint.
        /// </summary>
        private static RigD7AdvancedSetting Adv(string propertyName, double minimum, double maximum, double tick, string label, string hint)
        {
            return new RigD7AdvancedSetting
            {
                PropertyName = propertyName,
                Minimum = minimum,
                Maximum = maximum,
                Tick = tick,
                Label = label,
                Hint = hint
            };
        }

        /// <summary>
        /// Shows or hides one of the four advanced rows. For a real setting it sets up the slider
        /// range and step, loads the plugin's value clamped into range, and records that value in
        /// _rigD7AdvancedLoadedValues under the property name.
        /// </summary>
        private void ConfigureD7AdvancedRow(int index, RigD7AdvancedSetting setting)
        {
            DockPanel row;
            TextBlock label;
            TextBox value;
            TextBlock hint;
            Slider slider;
            GetD7AdvancedControls(index, out row, out label, out value, out hint, out slider);
            // An index outside 1–4 leaves every control null (see GetD7AdvancedControls), so the
            // call does nothing.
            if (row == null || label == null || value == null || hint == null || slider == null)
                return;

            // Clearing both Tags matters: the slider and text box handlers return early when the
            // Tag holds no property name, so a hidden row can no longer write to the plugin.
            if (setting == null || string.IsNullOrWhiteSpace(setting.PropertyName))
            {
                row.Visibility = System.Windows.Visibility.Collapsed;
                hint.Visibility = System.Windows.Visibility.Collapsed;
                slider.Tag = null;
                value.Tag = null;
                return;
            }

            row.Visibility = System.Windows.Visibility.Visible;
            hint.Visibility = string.IsNullOrWhiteSpace(setting.Hint) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Falls back to the raw property name when no label is given.
            label.Text = setting.Label ?? setting.PropertyName;
            hint.Text = setting.Hint ?? string.Empty;
            // The property name is kept in the Tag of both the slider and the text box; the value
            // handlers read it from there to know which plugin setting to write.
            slider.Tag = setting.PropertyName;
            value.Tag = setting.PropertyName;
            slider.Minimum = setting.Minimum;
            slider.Maximum = setting.Maximum;
            // A zero or negative step is replaced by 0.01 so the slider still has a usable
            // increment.
            slider.TickFrequency = setting.Tick <= 0.0 ? 0.01 : setting.Tick;
            slider.SmallChange = setting.Tick <= 0.0 ? 0.01 : setting.Tick;
            // With a positive SmallChange this is always twice the step, for example step 0.25
            // gives a LargeChange of 0.5.
            slider.LargeChange = Math.Max(slider.SmallChange, slider.SmallChange * 2.0);
            // Snapping to ticks is off; rounding and drag snapping are done in
            // RigD7AdvancedSlider_ValueChanged instead.
            slider.IsSnapToTickEnabled = false;

            // The setting's Minimum is passed as the fallback, so a missing plugin or an unknown
            // name loads the lowest value in range.
            double current = Clamp(GetD7PluginSettingValue(setting.PropertyName, setting.Minimum), setting.Minimum, setting.Maximum);
            _rigD7AdvancedLoadedValues[setting.PropertyName] = current;
            // Setting Value can raise ValueChanged. RigD7AdvancedSlider_ValueChanged ignores it
            // only while _rigD7ConfiguringAdvancedPanel is true; otherwise the clamped value is
            // written back to the plugin.
            slider.Value = current;
            value.Text = FormatD7AdvancedValue(setting.PropertyName, slider.Value);
        }

        /// <summary>
        /// Maps a row index of 1–4 to that row's panel, label, value box, hint and slider. Every
        /// out parameter is set to null first, so any other index returns all nulls.
        /// </summary>
        private void GetD7AdvancedControls(int index, out DockPanel row, out TextBlock label, out TextBox value, out TextBlock hint, out Slider slider)
        {
            row = null; label = null; value = null; hint = null; slider = null;
            switch (index)
            {
                case 1:
                    row = RigD7AdvancedRow1; label = RigD7AdvancedLabel1; value = RigD7AdvancedValue1; hint = RigD7AdvancedHint1; slider = RigD7AdvancedSlider1;
                    break;
                case 2:
                    row = RigD7AdvancedRow2; label = RigD7AdvancedLabel2; value = RigD7AdvancedValue2; hint = RigD7AdvancedHint2; slider = RigD7AdvancedSlider2;
                    break;
                case 3:
                    row = RigD7AdvancedRow3; label = RigD7AdvancedLabel3; value = RigD7AdvancedValue3; hint = RigD7AdvancedHint3; slider = RigD7AdvancedSlider3;
                    break;
                case 4:
                    row = RigD7AdvancedRow4; label = RigD7AdvancedLabel4; value = RigD7AdvancedValue4; hint = RigD7AdvancedHint4; slider = RigD7AdvancedSlider4;
                    break;
            }
        }

        /// <summary>
        /// True for any non-blank group whose name starts with "TyreScrub", ignoring case, so
        /// "TyreScrubFront" and "TyreScrubRear" both match.
        /// </summary>
        private static bool IsD7TyreScrubGroup(string group)
        {
            return !string.IsNullOrWhiteSpace(group) && group.StartsWith("TyreScrub", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the TC fallback checkbox and its hint only when either active group is a
        /// tyre-scrub group.
        /// </summary>
        private void ConfigureD7TcFallbackToggleForCurrentSelection()
        {
            try
            {
                bool isTyreScrubSelection = IsD7TyreScrubGroup(_rigD6ActiveGroup) || IsD7TyreScrubGroup(_rigD6ActiveSecondaryGroup);

                if (RigD7TcFallbackCheck != null)
                {
                    RigD7TcFallbackCheck.Visibility = isTyreScrubSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    // The check state is loaded from the plugin even when the checkbox is hidden,
                    // so it is already correct when the checkbox is shown.
                    if (Plugin != null)
                        RigD7TcFallbackCheck.IsChecked = Plugin.UseTCProxySignals;
                }

                if (RigD7TcFallbackHint != null)
                {
                    RigD7TcFallbackHint.Visibility = isTyreScrubSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the checkbox state into the plugin's UseTCProxySignals, then runs the same
        /// refresh and notify steps as a slider change. A null IsChecked counts as false.
        /// </summary>
        private void RigD7TcFallbackCheck_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (Plugin != null && RigD7TcFallbackCheck != null)
                {
                    Plugin.UseTCProxySignals = RigD7TcFallbackCheck.IsChecked == true;
                    RefreshD7BoundSliderTargets();
                    // The notify call has its own try so that a failure there still lets the
                    // profile strip refresh.
                    try { Plugin.NotifySettingsUiChanged(); } catch { }
                    RefreshD7ProfileStripBindings();
                }
            }
            catch { }
        }

        /// <summary>
        /// Enter commits the typed value, and marking the event handled stops the key from being
        /// processed further; other keys are left alone.
        /// </summary>
        private void RigD7AdvancedValue_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    CommitD7AdvancedValueText(sender as System.Windows.Controls.TextBox);
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Leaving the box also commits, so typed text is applied even without Enter.
        /// </summary>
        private void RigD7AdvancedValue_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitD7AdvancedValueText(sender as System.Windows.Controls.TextBox);
        }

        /// <summary>
        /// Applies typed text to the row's slider. Text that cannot be parsed is replaced with the
        /// slider's current value; text that parses is clamped and rounded into the slider range
        /// and then sent through the slider's change handler.
        /// </summary>
        private void CommitD7AdvancedValueText(System.Windows.Controls.TextBox box)
        {
            try
            {
                if (box == null)
                    return;

                // The slider is found by matching the box against the four value boxes; a box from
                // anywhere else gets no slider, and the method returns.
                System.Windows.Controls.Slider slider = null;
                if (box == RigD7AdvancedValue1) slider = RigD7AdvancedSlider1;
                else if (box == RigD7AdvancedValue2) slider = RigD7AdvancedSlider2;
                else if (box == RigD7AdvancedValue3) slider = RigD7AdvancedSlider3;
                else if (box == RigD7AdvancedValue4) slider = RigD7AdvancedSlider4;

                string propertyName = slider != null ? (slider.Tag as string) : (box.Tag as string);
                if (slider == null || string.IsNullOrWhiteSpace(propertyName))
                    return;

                double parsed;
                string commitDiagnostic;
                if (!RigDetailPanelTextCommitAdapter.TryParsePanelText(box.Text, out parsed, out commitDiagnostic))
                {
                    box.Text = FormatD7AdvancedValue(propertyName, slider.Value);
                    return;
                }

                // The range comes from the slider, so typed values obey the same limits that
                // ConfigureD7AdvancedRow set up.
                double clamped = RigDetailPanelTextCommitAdapter.ClampAndRound(parsed, slider.Minimum, slider.Maximum);
                try
                {
                    // While this flag is set, RigD7AdvancedSlider_ValueChanged skips drag
                    // snapping, so a typed 1.37 stays 1.37 rather than becoming 1.35 while the
                    // mouse button happens to be down.
                    _rigD7AdvancedExactTextCommit = true;
                    // If the slider already holds the value it raises no ValueChanged, so the
                    // handler is called directly to still write the plugin and refresh the panel.
                    if (Math.Abs(slider.Value - clamped) > 0.000001)
                        slider.Value = clamped;
                    else
                        RigD7AdvancedSlider_ValueChanged(slider, new System.Windows.RoutedPropertyChangedEventArgs<double>(clamped, clamped));
                }
                finally
                {
                    // Reset in finally so that an exception in the handler cannot leave later
                    // drags unsnapped.
                    _rigD7AdvancedExactTextCommit = false;
                }

                // Rewrites the box in the standard format, for example "1.3" becomes "1.30".
                box.Text = FormatD7AdvancedValue(propertyName, clamped);
            }
            catch { }
        }

        /// <summary>
        /// Common path for every advanced value change. It rounds to 4 decimal places, snaps to
        /// 0.05 steps during a mouse drag, and clamps into range. It then writes the plugin,
        /// updates the value box, and runs the bound-group sync, visual, target, notify and
        /// profile-strip refreshes in that order.
        /// </summary>
        private void RigD7AdvancedSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // This guard drops events raised while the panel sets slider values itself,
                // including the correction made further down in this handler.
                if (_rigD7ConfiguringAdvancedPanel)
                    return;

                var slider = sender as System.Windows.Controls.Slider;
                string propertyName = slider != null ? (slider.Tag as string) : null;
                if (slider == null || string.IsNullOrWhiteSpace(propertyName))
                    return;

                double rounded = Math.Round(e.NewValue, 4, MidpointRounding.AwayFromZero);
                // Snapping applies only to a mouse drag. Keyboard nudges (flagged by
                // _rigD7AdvancedSliderNudging) and typed commits keep their exact values.
                if (!_rigD7AdvancedSliderNudging && !_rigD7AdvancedExactTextCommit && IsD7AdvancedSliderMouseDrag(slider))
                    rounded = SnapD7AdvancedSliderDragValue(rounded, slider.Minimum, slider.Maximum);
                rounded = Clamp(rounded, slider.Minimum, slider.Maximum);
                // Pushes the corrected value back into the slider while the configuring flag is
                // set, so the nested ValueChanged returns at once instead of repeating this work.
                if (Math.Abs(slider.Value - rounded) > 0.000001)
                {
                    _rigD7ConfiguringAdvancedPanel = true;
                    slider.Value = rounded;
                    _rigD7ConfiguringAdvancedPanel = false;
                }

                // The plugin is written before the text and panel refreshes run.
                SetD7PluginSettingValue(propertyName, rounded);
                UpdateD7AdvancedValueText(slider, propertyName, rounded);
                SyncD7BoundGroupsFromPlugin();
                ApplyD6PrototypeVisuals();
                RefreshD7BoundSliderTargets();
                try { Plugin?.NotifySettingsUiChanged(); } catch { }
                RefreshD7ProfileStripBindings();
            }
            catch
            {
                // Clears the flag if an exception occurred between setting and clearing it;
                // otherwise every later change would be ignored.
                _rigD7ConfiguringAdvancedPanel = false;
            }
        }

        /// <summary>
        /// Snaps a value to 0.05 steps counted from the minimum, then rounds to 4 decimals and
        /// clamps. Example with minimum 0.25 and value 1.37: (1.37−0.25)/0.05 = 22.4, which rounds
        /// to 22 steps, giving 0.25 + 1.10 = 1.35.
        /// </summary>
        private static double SnapD7AdvancedSliderDragValue(double value, double minimum, double maximum)
        {
            double tick = 0.05;
            if (tick <= 0.0)
                return Clamp(Math.Round(value, 4, MidpointRounding.AwayFromZero), minimum, maximum);

            double steps = Math.Round((value - minimum) / tick, MidpointRounding.AwayFromZero);
            double snapped = minimum + (steps * tick);
            return Clamp(Math.Round(snapped, 4, MidpointRounding.AwayFromZero), minimum, maximum);
        }

        /// <summary>
        /// Treats the change as a drag when the left button is down and the slider is hovered,
        /// holds mouse capture within, or holds keyboard focus within. Any exception reads as "not
        /// a drag".
        /// </summary>
        private static bool IsD7AdvancedSliderMouseDrag(System.Windows.Controls.Slider slider)
        {
            try
            {
                if (slider == null)
                    return false;

                return System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && (slider.IsMouseOver || slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the formatted value into the text box paired with the given slider; a slider that
        /// is not one of the four rows changes nothing.
        /// </summary>
        private void UpdateD7AdvancedValueText(System.Windows.Controls.Slider slider, string propertyName, double value)
        {
            try
            {
                System.Windows.Controls.TextBox box = null;
                if (slider == RigD7AdvancedSlider1) box = RigD7AdvancedValue1;
                else if (slider == RigD7AdvancedSlider2) box = RigD7AdvancedValue2;
                else if (slider == RigD7AdvancedSlider3) box = RigD7AdvancedValue3;
                else if (slider == RigD7AdvancedSlider4) box = RigD7AdvancedValue4;
                if (box != null)
                    box.Text = FormatD7AdvancedValue(propertyName, value);
            }
            catch { }
        }

        /// <summary>
        /// Any name containing "Kmh", "Speed" or "Ms", ignoring case, is shown as a whole number
        /// using invariant culture; all others get two decimals. For example, TyreScrubMinSpeedKmh
        /// at 45 shows "45", and TCGain at 1.25 shows "1.25".
        /// </summary>
        private static string FormatD7AdvancedValue(string propertyName, double value)
        {
            if ((propertyName ?? string.Empty).IndexOf("Kmh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (propertyName ?? string.Empty).IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (propertyName ?? string.Empty).IndexOf("Ms", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value.ToString("0", CultureInfo.InvariantCulture);
            }
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits tooltip text into a title and effects text. A ":::" separator is preferred;
        /// otherwise the first hyphen is used. For example, "Road Feel ::: tyres" gives "Road Feel"
        /// and "tyres", and "Brake - pedal" gives "Brake" and "pedal". With no separator, the whole
        /// text is the title and effects is empty.
        /// </summary>
        private static void SplitD6TitleAndEffects(string tooltip, out string title, out string effects)
        {
            title = tooltip ?? string.Empty;
            effects = string.Empty;
            try
            {
                int separatorLength = 1;
                int split = title.IndexOf(":::", StringComparison.Ordinal);
                if (split >= 0)
                    separatorLength = 3;
                if (split < 0)
                    split = title.IndexOf('-');

                if (split >= 0)
                {
                    // The effects part is read before title is overwritten, because both
                    // substrings come from the original title value.
                    effects = title.Substring(split + separatorLength).Trim();
                    title = title.Substring(0, split).Trim();
                }
            }
            catch { }
        }

        /// <summary>
        /// A prototype tag is any non-blank string starting with "D6:", ignoring case.
        /// </summary>
        private static bool IsD6PrototypeTag(string tag)
        {
            return !string.IsNullOrWhiteSpace(tag) && tag.StartsWith("D6:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the second colon-separated field, for example "RoadFeel" from
        /// "D6:RoadFeel:rear", or an empty string when the tag has no colon.
        /// </summary>
        private static string GetD6PrototypeEffectKey(string tag)
        {
            try
            {
                string[] parts = (tag ?? string.Empty).Split(':');
                return parts.Length > 1 ? parts[1] : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a tag into a group name. Front or rear is chosen by whether "rear" appears
        /// anywhere in the lower-cased tag, so "D6:TyreScrub:Rear" gives "TyreScrubRear".
        /// </summary>
        private static string GetD6PrototypeGroup(string tag)
        {
            string key = GetD6PrototypeEffectKey(tag);
            string pedal = (tag ?? string.Empty).ToLowerInvariant();

            if (string.Equals(key, "RoadFeel", StringComparison.OrdinalIgnoreCase))
                return pedal.Contains("rear") ? "RoadFeelRear" : "RoadFeelFront";

            if (string.Equals(key, "TyreScrub", StringComparison.OrdinalIgnoreCase))
                return pedal.Contains("rear") ? "TyreScrubRear" : "TyreScrubFront";

            if (string.Equals(key, "BrakeFeel", StringComparison.OrdinalIgnoreCase))
                return pedal.Contains("rear") ? "BrakeFeelRear" : "BrakeFeelFront";

            if (string.Equals(key, "SuspensionImpacts", StringComparison.OrdinalIgnoreCase))
                return pedal.Contains("rear") ? "SuspImpactRear" : "SuspImpactFront";

            if (string.Equals(key, "SuspensionVibration", StringComparison.OrdinalIgnoreCase))
                return pedal.Contains("rear") ? "SuspVibrationRear" : "SuspVibrationFront";

            if (string.Equals(key, "AbsLock", StringComparison.OrdinalIgnoreCase))
                return "AbsLock";
            if (string.Equals(key, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                return "EngineDrivetrain";
            if (string.Equals(key, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                return "ClutchGearshift";
            if (string.Equals(key, "EngineTyres", StringComparison.OrdinalIgnoreCase))
                return "EngineTyres";

            // Unknown or empty keys fall back to the front road-feel group.
            return "RoadFeelFront";
        }

        /// <summary>
        /// The engine/drivetrain and clutch/gearshift handles control two settings at once.
        /// </summary>
        private static bool IsD6DualAxisHandle(string tag)
        {
            string key = GetD6PrototypeEffectKey(tag);
            return string.Equals(key, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "ClutchGearshift", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsD6HorizontalHandle(string tag)
        {
            string key = GetD6PrototypeEffectKey(tag);
            return string.Equals(key, "TyreScrub", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "EngineTyres", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Display name for a group; any unlisted group, including null, gets the generic label.
        /// </summary>
        private string GetD6PrototypeEffectsForGroup(string group)
        {
            switch (group)
            {
                case "RoadFeelFront":
                case "RoadFeelRear": return "Road Feel";
                case "TyreScrubRear":
                case "TyreScrubFront": return "Tyre Scrub";
                case "BrakeFeelRear":
                case "BrakeFeelFront": return "Brake Feel";
                case "AbsLock": return "ABS / Lock";
                case "Engine": return "Engine";
                case "Drivetrain": return "Drivetrain";
                case "EngineDrivetrain": return "Engine / Drivetrain";
                case "ClutchEngagement": return "Clutch Engagement";
                case "GearboxShifts": return "Gearbox Shifts";
                case "ClutchGearshift": return "Clutch Engagement / Gearbox Shifts";
                case "EngineTyres": return "Engine & Tyres";
                case "SuspImpactRear":
                case "SuspImpactFront": return "Suspension Impacts";
                case "SuspVibrationFront":
                case "SuspVibrationRear": return "Suspension Vibration";
                default: return "EVLEREN effect";
            }
        }

        /// <summary>
        /// Tooltip wording keyed on the tag's effect key rather than the group; the two combined
        /// handles get a two-line text split by Environment.NewLine.
        /// </summary>
        private string GetD6PrototypeTooltipHint(string tag)
        {
            string key = GetD6PrototypeEffectKey(tag);

            if (string.Equals(key, "RoadFeel", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger road texture through the tyres.";
            if (string.Equals(key, "TyreScrub", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger scrub when tyres approach the grip limit.";
            if (string.Equals(key, "BrakeFeel", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger braking pressure and pedal texture.";
            if (string.Equals(key, "AbsLock", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger ABS pulses and lock warnings.";
            if (string.Equals(key, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                return "Engine: Higher value = stronger engine vibration." + Environment.NewLine + "Drivetrain: Higher value = stronger drivetrain/limiter feel, where supported.";
            if (string.Equals(key, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                return "Clutch: Higher value = stronger clutch bite and engagement feel." + Environment.NewLine + "Shifts: Higher value = stronger shift kick.";
            if (string.Equals(key, "EngineTyres", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger engine-load and tyre-load texture.";
            if (string.Equals(key, "SuspensionImpacts", StringComparison.OrdinalIgnoreCase))
                return "Higher value = harder kerb, bump, and bottoming hits.";
            if (string.Equals(key, "SuspensionVibration", StringComparison.OrdinalIgnoreCase))
                return "Higher value = more suspension movement and surface rumble.";
            return "Higher value = stronger EVLEREN effect output.";
        }

        /// <summary>
        /// Longer panel hint for the same keys; for some keys the wording matches
        /// GetD6PrototypeTooltipHint, but the two combined handles and several others use fuller
        /// sentences.
        /// </summary>
        private string GetD6PrototypeHint(string tag)
        {
            string key = GetD6PrototypeEffectKey(tag);

            if (string.Equals(key, "RoadFeel", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger road texture through the tyres.";
            if (string.Equals(key, "TyreScrub", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger scrub when tyres approach the grip limit.";
            if (string.Equals(key, "BrakeFeel", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger braking pressure and pedal texture.";
            if (string.Equals(key, "AbsLock", StringComparison.OrdinalIgnoreCase))
                return "Higher value = stronger ABS pulses and lock warnings.";
            if (string.Equals(key, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                return "Move Engine higher for more steady engine vibration. Move Drivetrain higher for stronger limiter/drivetrain hits where supported.";
            if (string.Equals(key, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                return "Move Clutch higher for a stronger clutch bite. Move Gearbox Shifts higher for a stronger shift kick.";
            if (string.Equals(key, "EngineTyres", StringComparison.OrdinalIgnoreCase))
                return "Adjusts the combined engine-and-tyre load texture you feel under throttle, steering load, and grip changes.";
            if (string.Equals(key, "SuspensionImpacts", StringComparison.OrdinalIgnoreCase))
                return "Higher value makes kerbs, bumps, landings, and bottoming events feel more like distinct hits.";
            if (string.Equals(key, "SuspensionVibration", StringComparison.OrdinalIgnoreCase))
                return "Higher value makes ongoing suspension movement and rough-surface rumble more present.";
            return "Use the handle, slider, or typed value to tune this effect.";
        }

        /// <summary>
        /// Main slider binding for a group; a new instance is built on every call. Tyre scrub uses
        /// 0.50–1.50, and the other gains use 0.25–2.5; all default to 1.0 with a step of 0.01.
        /// Groups with no case, such as "Engine", "Drivetrain" or "EngineDrivetrain", return null.
        /// </summary>
        private static RigD7SettingBinding GetD7BindingForGroup(string group)
        {
            switch (group)
            {
                case "RoadFeelFront":
                case "RoadFeelRear":
                    return new RigD7SettingBinding { PropertyName = "RoadFeelGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "TyreScrubRear":
                case "TyreScrubFront":
                    return new RigD7SettingBinding { PropertyName = "TyreScrubSensitivity", Minimum = 0.50, Maximum = 1.50, DefaultValue = 1.0, Tick = 0.01 };
                case "BrakeFeelRear":
                case "BrakeFeelFront":
                    return new RigD7SettingBinding { PropertyName = "BrakeFeelGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "AbsLock":
                    return new RigD7SettingBinding { PropertyName = "ABSGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "EngineTyres":
                    return new RigD7SettingBinding { PropertyName = "EngineTyresGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "ClutchEngagement":
                    return new RigD7SettingBinding { PropertyName = "ClutchFreeGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "GearboxShifts":
                    return new RigD7SettingBinding { PropertyName = "GearshiftGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "SuspImpactRear":
                case "SuspImpactFront":
                    return new RigD7SettingBinding { PropertyName = "SuspensionImpactGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "SuspVibrationFront":
                case "SuspVibrationRear":
                    return new RigD7SettingBinding { PropertyName = "SuspensionVibrationGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                case "Chassis":
                    return new RigD7SettingBinding { PropertyName = "ChassisLoadGain", Minimum = 0.25, Maximum = 2.5, DefaultValue = 1.0, Tick = 0.01 };
                default:
                    return null;
            }
        }

        /// <summary>
        /// A group counts as bound only with a binding, that binding's IsBound, and a plugin
        /// present.
        /// </summary>
        private bool IsD7BoundGroup(string group)
        {
            var binding = GetD7BindingForGroup(group);
            return binding != null && binding.IsBound && Plugin != null;
        }

        /// <summary>
        /// Reads a named plugin setting. UseTCProxySignals is returned as 1.0 or 0.0; a missing
        /// plugin, a blank name or an unknown name returns the fallback. Every name produced by
        /// GetD7BindingForGroup and GetD7AdvancedSettingsForSelection has a case here and in
        /// SetD7PluginSettingValue, so a new setting needs a case in both.
        /// </summary>
        private double GetD7PluginSettingValue(string propertyName, double fallback)
        {
            EVLERENPlugin plugin = Plugin;
            if (plugin == null || string.IsNullOrWhiteSpace(propertyName))
                return fallback;

            switch (propertyName)
            {
                case "RoadFeelGain": return plugin.RoadFeelGain;
                case "RoadFeelBaseToneSpeedKmh": return plugin.RoadFeelBaseToneSpeedKmh;
                case "RoadFeelFullToneSpeedKmh": return plugin.RoadFeelFullToneSpeedKmh;
                case "TyreScrubSensitivity": return plugin.TyreScrubSensitivity;
                case "TyreScrubThrottleBleed": return plugin.TyreScrubThrottleBleed;
                case "TyreScrubMinSpeedKmh": return plugin.TyreScrubMinSpeedKmh;
                case "TCGain": return plugin.TCGain;
                case "UseTCProxySignals": return plugin.UseTCProxySignals ? 1.0 : 0.0;
                case "BrakeFeelGain": return plugin.BrakeFeelGain;
                case "ABSGain": return plugin.ABSGain;
                case "EngineTyresGain": return plugin.EngineTyresGain;
                case "ETBlend": return plugin.ETBlend;
                case "ClutchFreeGain": return plugin.ClutchFreeGain;
                case "GearshiftGain": return plugin.GearshiftGain;
                case "ChassisLoadGain": return plugin.ChassisLoadGain;
                case "SuspensionImpactGain": return plugin.SuspensionImpactGain;
                case "SuspImpactPunch": return plugin.SuspImpactPunch;
                case "SuspImpactBurnoutBoost": return plugin.SuspImpactBurnoutBoost;
                case "SuspImpactStaticPedalFilter": return plugin.SuspImpactStaticPedalFilter;
                case "SuspensionVibrationGain": return plugin.SuspensionVibrationGain;
                case "SuspVibrationPunch": return plugin.SuspVibrationPunch;
                case "SuspVibrationMinSpeedKmh": return plugin.SuspVibrationMinSpeedKmh;
                default: return fallback;
            }
        }

        /// <summary>
        /// Writes a named plugin setting, the reverse of GetD7PluginSettingValue. Unknown names, a
        /// blank name or a missing plugin are ignored without error.
        /// </summary>
        private void SetD7PluginSettingValue(string propertyName, double value)
        {
            EVLERENPlugin plugin = Plugin;
            if (plugin == null || string.IsNullOrWhiteSpace(propertyName))
                return;

            switch (propertyName)
            {
                case "RoadFeelGain": plugin.RoadFeelGain = value; break;
                case "RoadFeelBaseToneSpeedKmh": plugin.RoadFeelBaseToneSpeedKmh = value; break;
                case "RoadFeelFullToneSpeedKmh": plugin.RoadFeelFullToneSpeedKmh = value; break;
                case "TyreScrubSensitivity": plugin.TyreScrubSensitivity = value; break;
                case "TyreScrubThrottleBleed": plugin.TyreScrubThrottleBleed = value; break;
                case "TyreScrubMinSpeedKmh": plugin.TyreScrubMinSpeedKmh = value; break;
                case "TCGain": plugin.TCGain = value; break;
                // Values of 0.5 and above turn the flag on, matching the 1.0/0.0 encoding used
                // when reading.
                case "UseTCProxySignals": plugin.UseTCProxySignals = value >= 0.5; break;
                case "BrakeFeelGain": plugin.BrakeFeelGain = value; break;
                case "ABSGain": plugin.ABSGain = value; break;
                case "EngineTyresGain": plugin.EngineTyresGain = value; break;
                case "ETBlend": plugin.ETBlend = value; break;
                case "ClutchFreeGain": plugin.ClutchFreeGain = value; break;
                case "GearshiftGain": plugin.GearshiftGain = value; break;
                case "ChassisLoadGain": plugin.ChassisLoadGain = value; break;
                case "SuspensionImpactGain": plugin.SuspensionImpactGain = value; break;
                case "SuspImpactPunch": plugin.SuspImpactPunch = value; break;
                case "SuspImpactBurnoutBoost": plugin.SuspImpactBurnoutBoost = value; break;
                case "SuspImpactStaticPedalFilter": plugin.SuspImpactStaticPedalFilter = value; break;
                case "SuspensionVibrationGain": plugin.SuspensionVibrationGain = value; break;
                case "SuspVibrationPunch": plugin.SuspVibrationPunch = value; break;
                case "SuspVibrationMinSpeedKmh": plugin.SuspVibrationMinSpeedKmh = value; break;
            }
        }
    }
}
