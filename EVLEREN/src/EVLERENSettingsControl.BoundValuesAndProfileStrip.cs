/*
 * Converts each rig group's on-screen 0..1 position to and from the real plugin setting behind it.
 * It draws those values on the rig diagram and keeps the header profile text and its colour
 * current. Settings flow in through SyncD7BoundGroupsFromPlugin, which normalizes them into the
 * _rigD6 fields; ApplyD6PrototypeVisuals then redraws the tyres, brakes, pedals, gauge and
 * suspension lines from those fields. Edits go through SetD6PrototypeValue. For a bound group it
 * denormalizes, writes the plugin, re-syncs and refreshes; otherwise it only stores locally, and
 * the Engine/Drivetrain lanes report a separate dirty flag. A per-group cache of captured display
 * values lets a handle snap back, and a timer-driven clip animates a pedal while it is dragged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using EVLEREN.Core;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Maps a real setting onto the 0..1 slider scale so that the default sits at 0.5 when it
        /// lies strictly inside the range. Example: with minimum 0, default 1 and maximum 3, a real
        /// 0.5 gives 0.5*(0.5/1)=0.25 and a real 2 gives 0.5+0.5*(1/2)=0.75. When the default
        /// equals an endpoint, the mapping is linear: minimum 0, maximum 4, real 1 gives 0.25.
        /// </summary>
        private static double NormalizeD7RealValue(RigD7SettingBinding spec, double realValue)
        {
            // Without a binding the value is already treated as a slider value.
            if (spec == null)
            {
                return Clamp01(realValue);
            }

            realValue = Clamp(realValue, spec.Minimum, spec.Maximum);
            // The two-slope mapping is used only when both halves of the range have width;
            // otherwise the linear branch below applies.
            if (spec.DefaultValue > spec.Minimum && spec.DefaultValue < spec.Maximum)
            {
                if (realValue <= spec.DefaultValue)
                {
                    // The 0.0001 floor keeps the division finite even if a half of the range is
                    // degenerate.
                    var low = Math.Max(0.0001, spec.DefaultValue - spec.Minimum);
                    return Clamp01(0.5 * ((realValue - spec.Minimum) / low));
                }
                var high = Math.Max(0.0001, spec.Maximum - spec.DefaultValue);
                return Clamp01(0.5 + 0.5 * ((realValue - spec.DefaultValue) / high));
            }

            // The 0.0001 floor guards a range whose minimum equals its maximum.
            return Clamp01((realValue - spec.Minimum) / Math.Max(0.0001, spec.Maximum - spec.Minimum));
        }

        /// <summary>
        /// Exact inverse of NormalizeD7RealValue, so a setting read, normalized and written back
        /// keeps its value. Continuing the example (0, 1, 3): visual 0.25 gives 0+(0.25/0.5)*1=0.5,
        /// and visual 0.75 gives 1+(0.25/0.5)*2=2.
        /// </summary>
        private static double DenormalizeD7VisualValue(RigD7SettingBinding spec, double visualValue)
        {
            if (spec == null)
            {
                return Clamp01(visualValue);
            }

            visualValue = Clamp01(visualValue);
            if (spec.DefaultValue > spec.Minimum && spec.DefaultValue < spec.Maximum)
            {
                // Slider values up to 0.5 span minimum to default, and values above 0.5 span
                // default to maximum.
                if (visualValue <= 0.5)
                {
                    return Clamp(spec.Minimum + (visualValue / 0.5) * (spec.DefaultValue - spec.Minimum), spec.Minimum, spec.Maximum);
                }
                return Clamp(spec.DefaultValue + ((visualValue - 0.5) / 0.5) * (spec.Maximum - spec.DefaultValue), spec.Minimum, spec.Maximum);
            }

            return Clamp(spec.Minimum + visualValue * (spec.Maximum - spec.Minimum), spec.Minimum, spec.Maximum);
        }

        /// <summary>
        /// Returns the real plugin setting, in the binding's own units, for a bound group. When
        /// there is no binding or no Plugin, it returns the local 0..1 value instead, so callers
        /// must know which case applies.
        /// </summary>
        private double GetD7DisplayValue(string group)
        {
            var spec = GetD7BindingForGroup(group);
            if (spec == null || Plugin == null)
            {
                return GetD6PrototypeValue(group);
            }

            // The binding's default is passed along as the value to use when the setting cannot be
            // read.
            var realValue = GetD7PluginSettingValue(spec.PropertyName, spec.DefaultValue);
            return Clamp(realValue, spec.Minimum, spec.Maximum);
        }

        /// <summary>
        /// Prefers the value captured by CaptureD7StoredDisplayValue and falls back to the live
        /// value. A null group is looked up under the empty-string key.
        /// </summary>
        private double GetD7StoredDisplayValue(string group)
        {
            double value;
            return _rigD7StoredDisplayValues.TryGetValue(group ?? string.Empty, out value) ? value : GetD7DisplayValue(group);
        }
        /// <summary>
        /// Records a group's display value only the first time; a later call leaves the captured
        /// value alone, so callers must Remove the key first to recapture it.
        /// </summary>
        private void CaptureD7StoredDisplayValue(string group)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(group))
                {
                    return;
                }
                if (!_rigD7StoredDisplayValues.ContainsKey(group))
                {
                    _rigD7StoredDisplayValues[group] = GetD7DisplayValue(group);
                }
            }
            catch { }
        }
        /// <summary>
        /// Formats with two decimals in the invariant culture, so the decimal separator does not
        /// follow the user's locale.
        /// </summary>
        private string FormatD7Value(string group, double value)
        {
            var spec = GetD7BindingForGroup(group);
            return spec != null && Plugin != null
                ? value.ToString("0.00", CultureInfo.InvariantCulture)
                : value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies every listed bound group from the plugin into its local field. _rigD7Syncing is
        /// held true meanwhile, so that any SetD6PrototypeValue reached during the copy stores
        /// locally instead of writing back to the plugin. The finally block clears it even when a
        /// read throws.
        /// </summary>
        private void SyncD7BoundGroupsFromPlugin()
        {
            if (Plugin == null)
            {
                return;
            }

            try
            {
                _rigD7Syncing = true;
                // Fifteen groups are listed; the combined groups (Drivetrain, EngineDrivetrain,
                // ClutchGearshift) are not, so they keep whatever local value they have.
                SyncD7BoundGroupFromPlugin("RoadFeelFront");
                SyncD7BoundGroupFromPlugin("RoadFeelRear");
                SyncD7BoundGroupFromPlugin("TyreScrubFront");
                SyncD7BoundGroupFromPlugin("TyreScrubRear");
                SyncD7BoundGroupFromPlugin("BrakeFeelFront");
                SyncD7BoundGroupFromPlugin("BrakeFeelRear");
                SyncD7BoundGroupFromPlugin("AbsLock");
                SyncD7BoundGroupFromPlugin("Engine");
                SyncD7BoundGroupFromPlugin("EngineTyres");
                SyncD7BoundGroupFromPlugin("ClutchEngagement");
                SyncD7BoundGroupFromPlugin("GearboxShifts");
                SyncD7BoundGroupFromPlugin("SuspImpactFront");
                SyncD7BoundGroupFromPlugin("SuspImpactRear");
                SyncD7BoundGroupFromPlugin("SuspVibrationFront");
                SyncD7BoundGroupFromPlugin("SuspVibrationRear");
            }
            catch { }
            finally
            {
                _rigD7Syncing = false;
            }
        }

        /// <summary>
        /// Skips groups without a binding, so their local value stays as it was. Otherwise it
        /// stores the normalized setting without triggering any write-back.
        /// </summary>
        private void SyncD7BoundGroupFromPlugin(string group)
        {
            var spec = GetD7BindingForGroup(group);
            if (spec == null || Plugin == null)
            {
                return;
            }

            double realValue = GetD7PluginSettingValue(spec.PropertyName, spec.DefaultValue);
            SetD6PrototypeValueLocal(group, NormalizeD7RealValue(spec, realValue));
        }

        /// <summary>
        /// Re-reads the global gain slider's binding source into the slider. The flag stops a
        /// nested call from refreshing again while one is in progress.
        /// </summary>
        private void RefreshD7BoundSliderTargets()
        {
            try
            {
                if (_rigD7RefreshingBindingTargets)
                {
                    return;
                }

                _rigD7RefreshingBindingTargets = true;

                RefreshSliderBindingTarget(RigViewGlobalGainRail != null ? RigViewGlobalGainRail.GlobalGainSlider : null);
            }
            catch { }
            finally
            {
                _rigD7RefreshingBindingTargets = false;
            }
        }

        /// <summary>
        /// Refreshes the header strip immediately, again at Background priority once pending
        /// dispatcher work has run, and once more after a delayed settle period.
        /// </summary>
        private void RefreshD7ProfileStripBindings()
        {
            try
            {
                RefreshD7ProfileStripBindingsNow();

                if (Dispatcher != null)
                {
                    Dispatcher.BeginInvoke(new Action(RefreshD7ProfileStripBindingsNow), DispatcherPriority.Background);
                }

                ScheduleD7ProfileStripAutosaveSettleRefresh();
            }
            catch { }
        }

        /// <summary>
        /// Debounces a late refresh: each call restarts one shared timer, so a burst of edits
        /// produces a single tick 5.4 s after the last one.
        /// </summary>
        private void ScheduleD7ProfileStripAutosaveSettleRefresh()
        {
            try
            {
                if (Dispatcher == null)
                {
                    return;
                }

                // The timer and its handler are created only once; later calls just restart it.
                if (_rigD7ProfileStripAutosaveSettleTimer == null)
                {
                    _rigD7ProfileStripAutosaveSettleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                    _rigD7ProfileStripAutosaveSettleTimer.Interval = TimeSpan.FromMilliseconds(5400);
                    _rigD7ProfileStripAutosaveSettleTimer.Tick += delegate(object s, EventArgs e)
                    {
                        try
                        {
                            // Stopping the timer first makes each tick a one-shot.
                            _rigD7ProfileStripAutosaveSettleTimer.Stop();
                            Plugin?.NotifySettingsUiChanged();
                            RefreshD7ProfileStripBindingsNow();
                        }
                        catch { }
                    };
                }

                // Stop followed by Start resets the countdown, so the 5.4 s always runs from the
                // latest call.
                _rigD7ProfileStripAutosaveSettleTimer.Stop();
                _rigD7ProfileStripAutosaveSettleTimer.Interval = TimeSpan.FromMilliseconds(5400);
                _rigD7ProfileStripAutosaveSettleTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Pushes each header TextBlock's binding source into its Text, then recolours the profile
        /// name.
        /// </summary>
        private void RefreshD7ProfileStripBindingsNow()
        {
            try
            {
                RefreshTextBlockBindingTarget(HeaderBuildVersionText);
                RefreshTextBlockBindingTarget(HeaderUpdateStatusText);
                RefreshTextBlockBindingTarget(VersionText);
                RefreshTextBlockBindingTarget(HeaderActiveGameProfileText);

                RefreshD7ProfileStripStatusVisualState();
            }
            catch { }
        }

        /// <summary>
        /// Colour priority is modified first, then custom tuning, then defaults. A profile that is
        /// dirty, in either the plugin or the local-only lanes, shows the modified brush even when
        /// custom tuning is active.
        /// </summary>
        private void RefreshD7ProfileStripStatusVisualState()
        {
            try
            {
                var owner = Plugin;
                if (HeaderActiveGameProfileText == null || owner == null)
                {
                    return;
                }

                if (owner.IsCurrentProfileDirty || IsD7LocalOnlyVisualLaneDirty())
                {
                    // SetResourceReference makes the foreground follow the named resource, so a
                    // later resource change also updates the colour.
                    HeaderActiveGameProfileText.SetResourceReference(TextBlock.ForegroundProperty, "EVLEREN_ProfileModifiedBrush");
                }
                else if (owner.IsCurrentProfileCustomTuningActive)
                {
                    HeaderActiveGameProfileText.SetResourceReference(TextBlock.ForegroundProperty, "EVLEREN_ProfileCustomBrush");
                }
                else
                {
                    HeaderActiveGameProfileText.SetResourceReference(TextBlock.ForegroundProperty, "EVLEREN_ProfileDefaultsBrush");
                }
            }
            catch { }
        }
        /// <summary>
        /// Names the groups whose values count toward the local-only dirty state; the comparison
        /// ignores case.
        /// </summary>
        private static bool IsD7LocalOnlyVisualLaneGroup(string group)
        {
            return string.Equals(group, "Engine", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(group, "Drivetrain", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(group, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dirty means the Engine or Drivetrain value is more than 0.0001 away from the neutral
        /// 0.5. EngineDrivetrain needs no separate check, because setting it writes both of those
        /// fields.
        /// </summary>
        private bool IsD7LocalOnlyVisualLaneDirty()
        {
            try
            {
                return Math.Abs(_rigD6Engine - 0.5) > 0.0001 ||
                       Math.Abs(_rigD6Drivetrain - 0.5) > 0.0001;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the local-only dirty flag to the plugin; nothing happens when Plugin is null.
        /// </summary>
        private void SyncD7LocalOnlyVisualLaneDirtyStateToPlugin()
        {
            try
            {
                Plugin?.SetUiLocalOnlyDetailTuningDirty(IsD7LocalOnlyVisualLaneDirty());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports the flag first so that the following strip refresh already sees the new dirty
        /// state.
        /// </summary>
        private void NotifyD7LocalOnlyVisualLaneEdited()
        {
            try
            {
                SyncD7LocalOnlyVisualLaneDirtyStateToPlugin();
                RefreshD7ProfileStripBindings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the binding source into the TextBlock's Text; a null block or an unbound Text is
        /// ignored.
        /// </summary>
        private static void RefreshTextBlockBindingTarget(TextBlock textBlock)
        {
            try
            {
                var expression = textBlock == null ? null : textBlock.GetBindingExpression(TextBlock.TextProperty);
                if (expression == null) { return; }
                expression.UpdateTarget();
            }
            catch { }
        }

        /// <summary>
        /// Uses the local setter, so no plugin setting is written even for a bound group. It then
        /// reports the now-clean state to the plugin.
        /// </summary>
        private void ResetD7LocalOnlyVisualLanesToNeutral()
        {
            try
            {
                SetD6PrototypeValueLocal("Engine", 0.5);
                SetD6PrototypeValueLocal("Drivetrain", 0.5);
                SetD6PrototypeValueLocal("EngineDrivetrain", 0.5);
                SyncD7LocalOnlyVisualLaneDirtyStateToPlugin();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as RefreshTextBlockBindingTarget, but for a Slider's Value binding.
        /// </summary>
        private static void RefreshSliderBindingTarget(Slider slider)
        {
            try
            {
                var expression = slider == null ? null : slider.GetBindingExpression(Slider.ValueProperty);
                if (expression == null) { return; }
                expression.UpdateTarget();
            }
            catch { }
        }

        /// <summary>
        /// True only when the sender is one of the six rig-panel sliders, compared by reference.
        /// </summary>
        private bool IsD7RigPanelSlider(object sender)
        {
            var slider = sender as Slider;
            return slider != null &&
                   (
                   slider == RigD6PrototypeSlider ||
                   slider == RigD6PrototypeSlider2 ||
                   slider == RigD7AdvancedSlider1 ||
                   slider == RigD7AdvancedSlider2 ||
                   slider == RigD7AdvancedSlider3 ||
                   slider == RigD7AdvancedSlider4
                   );
        }

        /// <summary>
        /// The catch returns false if looking up the rail or its slider throws.
        /// </summary>
        private bool IsD7GlobalGainRailSlider(object sender)
        {
            try
            {
                var slider = sender as Slider;
                return slider != null && RigViewGlobalGainRail != null && slider == RigViewGlobalGainRail.GlobalGainSlider;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters. Values are synced first so that the redraw and any recaptured stored
        /// values reflect the current settings; the panel and the bound slider are updated last.
        /// </summary>
        private void RefreshD7RigViewFromSettings(bool recaptureVisibleStoredValues)
        {
            try
            {
                SyncD7BoundGroupsFromPlugin();
                ApplyD6PrototypeVisuals();

                // Recapture only works by removing the cached value first, because
                // CaptureD7StoredDisplayValue never overwrites an existing entry.
                if (recaptureVisibleStoredValues && IsD6SelectionPanelVisible())
                {
                    if (!string.IsNullOrWhiteSpace(_rigD6ActiveGroup))
                    {
                        _rigD7StoredDisplayValues.Remove(_rigD6ActiveGroup);
                        CaptureD7StoredDisplayValue(_rigD6ActiveGroup);
                    }
                    if (!string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup))
                    {
                        _rigD7StoredDisplayValues.Remove(_rigD6ActiveSecondaryGroup);
                        CaptureD7StoredDisplayValue(_rigD6ActiveSecondaryGroup);
                    }
                }
                if (IsD6SelectionPanelVisible())
                {
                    UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
                }

                RefreshD7BoundSliderTargets();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts the captured real value back to a slider position. An unbound group, or no
        /// Plugin, resets to the neutral 0.5.
        /// </summary>
        private double GetD6PrototypeStoredValue(string group)
        {
            var spec = GetD7BindingForGroup(group);
            return spec != null && Plugin != null
                ? NormalizeD7RealValue(spec, GetD7StoredDisplayValue(group))
                : 0.5;
        }

        /// <summary>
        /// Goes through SetD6PrototypeValue, so a bound group writes the restored value to the
        /// plugin. The panel is then refreshed for the active group, which may not be the group
        /// that was reset.
        /// </summary>
        private void ResetD6PrototypeGroupToStoredValue(string group)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(group))
                {
                    return;
                }

                SetD6PrototypeValue(group, GetD6PrototypeStoredValue(group));
                ApplyD6PrototypeVisuals();
                UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores both the primary and the secondary active group, each skipped when blank, then
        /// redraws once for both.
        /// </summary>
        private void ResetD6PrototypeHandleToStoredValue(string tag)
        {
            try
            {
                var primaryGroup = _rigD6ActiveGroup;
                var secondaryGroup = _rigD6ActiveSecondaryGroup;
                if (!string.IsNullOrWhiteSpace(primaryGroup))
                {
                    SetD6PrototypeValue(primaryGroup, GetD6PrototypeStoredValue(primaryGroup));
                }
                if (!string.IsNullOrWhiteSpace(secondaryGroup))
                {
                    SetD6PrototypeValue(secondaryGroup, GetD6PrototypeStoredValue(secondaryGroup));
                }

                ApplyD6PrototypeVisuals();
                UpdateD6PrototypePanel(GetD6PrototypeValue(primaryGroup), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Combined groups return the average of their parts; for example Engine 0.4 and Drivetrain
        /// 0.8 give EngineDrivetrain 0.6. Unknown or null groups return 0.5.
        /// </summary>
        private double GetD6PrototypeValue(string group)
        {
            switch (group)
            {
                case "RoadFeelFront": return _rigD6RoadFeelFront;
                case "RoadFeelRear": return _rigD6RoadFeelRear;
                case "TyreScrubFront": return _rigD6TyreScrubFront;
                case "TyreScrubRear": return _rigD6TyreScrubRear;
                case "BrakeFeelFront": return _rigD6BrakeFeelFront;
                case "BrakeFeelRear": return _rigD6BrakeFeelRear;
                case "AbsLock": return _rigD6AbsLock;
                case "Engine": return _rigD6Engine;
                case "Drivetrain": return _rigD6Drivetrain;
                case "EngineDrivetrain": return (_rigD6Engine + _rigD6Drivetrain) * 0.5;
                case "ClutchEngagement": return _rigD6ClutchEngagement;
                case "GearboxShifts": return _rigD6GearboxShifts;
                case "ClutchGearshift": return (_rigD6ClutchEngagement + _rigD6GearboxShifts) * 0.5;
                case "EngineTyres": return _rigD6EngineTyres;
                case "SuspImpactFront": return _rigD6SuspImpactFront;
                case "SuspImpactRear": return _rigD6SuspImpactRear;
                case "SuspVibrationFront": return _rigD6SuspVibrationFront;
                case "SuspVibrationRear": return _rigD6SuspVibrationRear;
                default: return 0.5;
            }
        }

        private void SetD6PrototypeValue(string group, double value)
        {
            // Clamped before use, so the bound and local paths both see the same slider value.
            value = Clamp01(value);

            // Use one canonical conversion between slider values and
            // plugin settings.
            var spec = GetD7BindingForGroup(group);
            // During a sync, and for unbound groups or when there is no Plugin, the value stays
            // local.
            if (!_rigD7Syncing && spec != null && Plugin != null)
            {
                double pluginValue = DenormalizeD7VisualValue(spec, value);
                SetD7PluginSettingValue(spec.PropertyName, pluginValue);
                // Re-reading every bound group makes the local field come from what the plugin now
                // reports rather than from the raw slider value; no separate local store is
                // needed.
                SyncD7BoundGroupsFromPlugin();
                RefreshD7BoundSliderTargets();

                try { Plugin?.NotifySettingsUiChanged(); } catch { }
                RefreshD7ProfileStripBindings();
                // The bound path ends here, so the local-only lane notification below never runs
                // for it.
                return;
            }

            SetD6PrototypeValueLocal(group, value);

            // Only Engine, Drivetrain and EngineDrivetrain edits update the local-only dirty flag
            // and the strip.
            if (IsD7LocalOnlyVisualLaneGroup(group))
            {
                NotifyD7LocalOnlyVisualLaneEdited();
            }
        }

        /// <summary>
        /// Stores without touching the plugin. Combined groups write both component fields plus
        /// their own field; an unknown group is ignored.
        /// </summary>
        private void SetD6PrototypeValueLocal(string group, double value)
        {
            value = Clamp01(value);
            switch (group)
            {
                case "RoadFeelFront": _rigD6RoadFeelFront = value; break;
                case "RoadFeelRear": _rigD6RoadFeelRear = value; break;
                case "TyreScrubFront": _rigD6TyreScrubFront = value; break;
                case "TyreScrubRear": _rigD6TyreScrubRear = value; break;
                case "BrakeFeelFront": _rigD6BrakeFeelFront = value; break;
                case "BrakeFeelRear": _rigD6BrakeFeelRear = value; break;
                case "AbsLock": _rigD6AbsLock = value; break;
                case "Engine": _rigD6Engine = value; break;
                case "Drivetrain": _rigD6Drivetrain = value; break;
                case "EngineDrivetrain": _rigD6Engine = value; _rigD6Drivetrain = value; _rigD6EngineDrivetrain = value; break;
                case "ClutchEngagement": _rigD6ClutchEngagement = value; break;
                case "GearboxShifts": _rigD6GearboxShifts = value; break;
                case "ClutchGearshift": _rigD6ClutchEngagement = value; _rigD6GearboxShifts = value; _rigD6ClutchGearshift = value; break;
                case "EngineTyres": _rigD6EngineTyres = value; break;
                case "SuspImpactFront": _rigD6SuspImpactFront = value; break;
                case "SuspImpactRear": _rigD6SuspImpactRear = value; break;
                case "SuspVibrationFront": _rigD6SuspVibrationFront = value; break;
                case "SuspVibrationRear": _rigD6SuspVibrationRear = value; break;
            }
        }

        /// <summary>
        /// Redraws every rig element from the local fields. Tyre height follows road feel and tyre
        /// colour follows scrub; brake blocks and pedals take colour from their values; the
        /// steering gauge stroke follows EngineTyres; suspension lines follow impact and vibration.
        /// </summary>
        private void ApplyD6PrototypeVisuals()
        {
            try
            {
                ApplyD6TyrePair(true, _rigD6RoadFeelFront, _rigD6TyreScrubFront);
                ApplyD6TyrePair(false, _rigD6RoadFeelRear, _rigD6TyreScrubRear);

                ApplyD6BrakePair(true, _rigD6BrakeFeelFront);
                ApplyD6BrakePair(false, _rigD6BrakeFeelRear);
                // The pedal arguments are the full top and full height on the canvas, matching
                // those in TryGetD6PedalPressTarget.
                SetD6PedalFill(RigD6BrakePedalFill, 189, 50, _rigD6BrakeFeelFront);
                SetD6PedalFill(RigD6BrakeAbsPedalFill, 244, 50, _rigD6AbsLock);

                SetD6PedalFill(RigD6ThrottlePedalFill, 189, 105, _rigD6Engine);
                SetD6PedalFill(RigD6ClutchPedalFill, 189, 105, _rigD6ClutchEngagement);

                if (RigD6SteeringGauge != null)
                {
                    RigD6SteeringGauge.Stroke = new SolidColorBrush(LerpD6Color(_rigD6EngineTyres));
                }

                ApplyD6SuspensionPair(true, _rigD6SuspImpactFront, _rigD6SuspVibrationFront);
                ApplyD6SuspensionPair(false, _rigD6SuspImpactRear, _rigD6SuspVibrationRear);
            }
            catch { }
        }

        /// <summary>
        /// Height runs from 28 at 0 to 248 at 1; 0.5 gives 138. The rectangle grows upward from a
        /// fixed bottom of 264 at the front and 694 at the rear, so a front value of 0.5 puts its
        /// top at 126.
        /// </summary>
        private void ApplyD6TyrePair(bool front, double roadFeel, double tyreScrub)
        {
            var height = 28.0 + Clamp01(roadFeel) * 220.0;
            var brush = new SolidColorBrush(LerpD6Color(tyreScrub));
            if (front)
            {
                SetD6FillRect(RigD6TyreFillFL, 264, height, brush);
                SetD6FillRect(RigD6TyreFillFR, 264, height, brush);
            }
            else
            {
                SetD6FillRect(RigD6TyreFillRL, 694, height, brush);
                SetD6FillRect(RigD6TyreFillRR, 694, height, brush);
            }
        }

        private void ApplyD6BrakePair(bool front, double value)
        {
            var brush = new SolidColorBrush(LerpD6Color(value));
            if (front)
            {
                if (RigD6BrakeBlockFL != null) { RigD6BrakeBlockFL.Background = brush; }
                if (RigD6BrakeBlockFR != null) { RigD6BrakeBlockFR.Background = brush; }
            }
            else
            {
                if (RigD6BrakeBlockRL != null) { RigD6BrakeBlockRL.Background = brush; }
                if (RigD6BrakeBlockRR != null) { RigD6BrakeBlockRR.Background = brush; }
            }
        }

        /// <summary>
        /// Each line starts at an outer anchor and runs toward a shared mid point, one pair per
        /// side; front and rear differ only in their y coordinates.
        /// </summary>
        private void ApplyD6SuspensionPair(bool front, double impact, double vibration)
        {
            if (front)
            {
                SetD6SuspensionImpactSegment(RigD6SuspImpactFL, impact, 204, 146, 270.5, 82);
                SetD6SuspensionImpactSegment(RigD6SuspImpactFR, impact, 1066, 146, 1000, 82);
                SetD6SuspensionVibrationSegment(RigD6SuspVibrationFL, vibration, 337, 18, 270.5, 82);
                SetD6SuspensionVibrationSegment(RigD6SuspVibrationFR, vibration, 934, 18, 1000, 82);
            }
            else
            {
                SetD6SuspensionImpactSegment(RigD6SuspImpactRL, impact, 204, 576, 270.5, 512);
                SetD6SuspensionImpactSegment(RigD6SuspImpactRR, impact, 1066, 576, 1000, 512);
                SetD6SuspensionVibrationSegment(RigD6SuspVibrationRL, vibration, 337, 448, 270.5, 512);
                SetD6SuspensionVibrationSegment(RigD6SuspVibrationRR, vibration, 934, 448, 1000, 512);
            }
        }

        /// <summary>
        /// Impact lines are thick (22) with a minimum opacity of 0.46.
        /// </summary>
        private static void SetD6SuspensionImpactSegment(Line line, double value, double baseX, double baseY, double midX, double midY)
        {
            SetD6SuspensionSegment(line, value, baseX, baseY, midX, midY, 22, 0.46);
        }

        /// <summary>
        /// Vibration lines are thin (6) with a minimum opacity of 0.42.
        /// </summary>
        private static void SetD6SuspensionVibrationSegment(Line line, double value, double topX, double topY, double midX, double midY)
        {
            SetD6SuspensionSegment(line, value, topX, topY, midX, midY, 6, 0.42);
        }

        private static void SetD6SuspensionSegment(Line line, double value, double startX, double startY, double midX, double midY, double thickness, double minOpacity)
        {
            if (line == null)
            {
                return;
            }

            value = Clamp01(value);
            // The line covers 18% of the way to the mid point at 0 and 90% at 1. For the
            // front-left impact line at 0.5 the factor is 0.54, so X2=204+66.5*0.54=239.91,
            // Y2=146-64*0.54=111.44 and opacity=0.46+0.5*0.54=0.73.
            var endFactor = 0.18 + value * 0.72;
            line.X1 = startX;
            line.Y1 = startY;
            line.X2 = startX + (midX - startX) * endFactor;
            line.Y2 = startY + (midY - startY) * endFactor;
            line.StrokeThickness = thickness;
            line.Opacity = minOpacity + value * (1.0 - minOpacity);
        }

        private static void SetD6FillRect(FrameworkElement element, double bottom, double height, Brush brush)
        {
            if (element == null)
            {
                return;
            }

            // A 4-pixel floor keeps the element visible. Setting the top to bottom minus height
            // keeps the bottom edge fixed as the height changes.
            height = Math.Max(4.0, height);
            element.Height = height;
            Canvas.SetTop(element, bottom - height);
            var border = element as Border;
            if (border != null)
            {
                border.Background = brush;
            }
        }

        private static void SetD6BorderFill(Border border, double value)
        {
            if (border == null)
            {
                return;
            }

            border.Background = new SolidColorBrush(LerpD6Color(value));
        }

        /// <summary>
        /// Passing null to BeginAnimation removes any running animation on Height and Canvas.Top,
        /// so the local values set next take effect. The fill always sits at its full geometry; the
        /// value only sets the colour.
        /// </summary>
        private static void SetD6PedalFill(Border border, double fullTop, double fullHeight, double value)
        {
            if (border == null)
            {
                return;
            }

            value = Clamp01(value);
            border.BeginAnimation(FrameworkElement.HeightProperty, null);
            border.BeginAnimation(Canvas.TopProperty, null);
            border.Height = fullHeight;
            Canvas.SetTop(border, fullTop);
            border.Background = new SolidColorBrush(LerpD6Color(value));
        }

        /// <summary>
        /// Matches the tag by substring, ignoring case, in a fixed order where the first hit wins.
        /// A tag containing "Clutch" resolves to the clutch even if it also contains "Throttle".
        /// Returns false when no pattern matches or when the matching pedal element is null.
        /// </summary>
        private bool TryGetD6PedalPressTarget(string tag, out Border pedal, out double fullTop, out double fullHeight)
        {
            pedal = null;
            fullTop = 0;
            fullHeight = 0;
            if (string.IsNullOrWhiteSpace(tag))
            {
                return false;
            }

            if (tag.IndexOf("Clutch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pedal = RigD6ClutchPedalFill;
                fullTop = 189;
                fullHeight = 105;
                return pedal != null;
            }

            if (tag.IndexOf("Throttle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pedal = RigD6ThrottlePedalFill;
                fullTop = 189;
                fullHeight = 105;
                return pedal != null;
            }

            if (tag.IndexOf("BrakePedalBottom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                tag.IndexOf("AbsLock", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pedal = RigD6BrakeAbsPedalFill;
                fullTop = 244;
                fullHeight = 50;
                return pedal != null;
            }

            if (tag.IndexOf("BrakePedalTop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                tag.IndexOf("BrakeFeel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pedal = RigD6BrakePedalFill;
                fullTop = 189;
                fullHeight = 50;
                return pedal != null;
            }

            return false;
        }

        /// <summary>
        /// Runs the press loop while a pedal handle is dragged. It stops the loop for a dual-axis
        /// handle locked to horizontal movement.
        /// </summary>
        private void ApplyD6PedalPressDrag(string tag)
        {
            try
            {
                Border pedal;
                double fullTop;
                double fullHeight;
                if (!TryGetD6PedalPressTarget(tag, out pedal, out fullTop, out fullHeight))
                {
                    return;
                }

                if (IsD6DualAxisHandle(tag) &&
                    string.Equals(_rigD6DualAxisLock, "Horizontal", StringComparison.OrdinalIgnoreCase))
                {
                    StopD6PedalPressLoop(pedal, fullTop, fullHeight);
                    return;
                }

                StartD6PedalPressLoop(pedal, fullTop, fullHeight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only one pedal animates at a time. The same pedal with a running timer is left
        /// untouched; any other start first stops the previous target using its saved geometry.
        /// </summary>
        private void StartD6PedalPressLoop(Border pedal, double fullTop, double fullHeight)
        {
            try
            {
                if (pedal == null)
                {
                    return;
                }
                if (ReferenceEquals(_rigD7PedalPressTarget, pedal) && _rigD7PedalPressTimer != null && _rigD7PedalPressTimer.IsEnabled)
                {
                    return;
                }

                StopD6PedalPressLoop(_rigD7PedalPressTarget, _rigD7PedalPressFullTop, _rigD7PedalPressFullHeight);
                _rigD7PedalPressTarget = pedal;
                _rigD7PedalPressFullTop = fullTop;
                _rigD7PedalPressFullHeight = fullHeight;
                _rigD7PedalPressPhase = 0;
                // A new timer is created each time a loop starts, ticking every 150 ms.
                _rigD7PedalPressTimer = new DispatcherTimer();
                _rigD7PedalPressTimer.Interval = TimeSpan.FromMilliseconds(150);
                _rigD7PedalPressTimer.Tick += RigD7PedalPressTimer_Tick;
                _rigD7PedalPressTimer.Start();
                // Starts the loop from the unpressed state.
                ApplyD6PedalPressAmount(0.0);
            }
            catch { }
        }

        /// <summary>
        /// Stops itself once there is no target, no drag in progress, or the left mouse button is
        /// released, so the loop cannot outlive the drag.
        /// </summary>
        private void RigD7PedalPressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_rigD7PedalPressTarget == null || !_rigD6Dragging || Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    StopD6PedalPressLoop(_rigD7PedalPressTarget, _rigD7PedalPressFullTop, _rigD7PedalPressFullHeight);
                    return;
                }

                // 8-step stairs loop: 0 -> half -> full -> half, repeating.
                _rigD7PedalPressPhase = (_rigD7PedalPressPhase + 1) % 8;
                double amount;
                if (_rigD7PedalPressPhase == 1 || _rigD7PedalPressPhase == 3 ||
                    _rigD7PedalPressPhase == 5 || _rigD7PedalPressPhase == 7)
                {
                    amount = 0.5;
                }
                else if (_rigD7PedalPressPhase == 2 || _rigD7PedalPressPhase == 6)
                {
                    amount = 1.0;
                }
                else
                {
                    amount = 0.0;
                }

                ApplyD6PedalPressAmount(amount);
            }
            catch
            {
                StopD6PedalPressLoop(_rigD7PedalPressTarget, _rigD7PedalPressFullTop, _rigD7PedalPressFullHeight);
            }
        }

        /// <summary>
        /// Restores the pedal's full geometry, clearing animations as SetD6PedalFill does, and
        /// expresses the press only through the clip. An amount of 0.001 or less removes the clip
        /// and shows the whole pedal.
        /// </summary>
        private void ApplyD6PedalPressAmount(double amount)
        {
            try
            {
                var pedal = _rigD7PedalPressTarget;
                if (pedal == null)
                {
                    return;
                }
                var fullTop = _rigD7PedalPressFullTop;
                var fullHeight = _rigD7PedalPressFullHeight;
                pedal.BeginAnimation(FrameworkElement.HeightProperty, null);
                pedal.BeginAnimation(Canvas.TopProperty, null);
                if (fullHeight > 0)
                {
                    pedal.Height = fullHeight;
                }
                Canvas.SetTop(pedal, fullTop);

                amount = Clamp(amount, 0.0, 1.0);
                pedal.Clip = amount <= 0.001 ? null : CreateD6PedalTrapezoidClip(pedal, fullHeight, amount);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clips the pedal to a trapezoid whose top edge moves down and narrows as the amount
        /// grows. For a 60-wide, 105-high pedal at amount 1, lowerY is 84 and shift is 10, so the
        /// top edge runs from (10,84) to (50,84) and the bottom spans the full width at 105. At
        /// amount 0.5 those values become 42 and 5.
        /// </summary>
        private static Geometry CreateD6PedalTrapezoidClip(FrameworkElement pedal, double fullHeight, double amount)
        {
            try
            {
                // The explicit Width is used when it is set and above 1; otherwise ActualWidth,
                // with a floor of 1.
                var width = pedal != null && !double.IsNaN(pedal.Width) && pedal.Width > 1.0
                    ? pedal.Width
                    : Math.Max(1.0, pedal != null ? pedal.ActualWidth : 1.0);
                var height = Math.Max(1.0, fullHeight);
                amount = Math.Max(0.0, Math.Min(1.0, amount));

                var lowerY = height * 0.8 * amount;
                var shift = (width / 6.0) * amount;

                var figure = new PathFigure
                {
                    StartPoint = new Point(shift, lowerY),
                    IsClosed = true,
                    IsFilled = true
                };
                figure.Segments.Add(new LineSegment(new Point(width - shift, lowerY), true));
                figure.Segments.Add(new LineSegment(new Point(width, height), true));
                figure.Segments.Add(new LineSegment(new Point(0.0, height), true));
                return new PathGeometry { Figures = { figure } };
            }
            catch
            {
                // A null clip leaves the pedal fully visible.
                return null;
            }
        }
    }
}
