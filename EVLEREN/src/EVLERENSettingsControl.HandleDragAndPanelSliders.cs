/*
 * Runs the rig tuning detail view: hover boxes over rig dots, dragging of dot handles to change
 * setting values, and the panel sliders and text boxes that edit the same values by dragging,
 * typing or the mouse wheel. A left-button press records the start point and start values in
 * shared fields and captures the mouse. Each move turns the pointer offset into new values, snaps
 * them, stores them and redraws. Release goes through FinishD6HandleDrag, which snaps the visuals
 * back and clears the drag fields. The snap and convert helpers move values between a binding's
 * Minimum–Maximum range and the visual values the handles use, on a 0.05 grid. The flags
 * _rigD6UpdatingSlider and _rigD7PanelSliderTrackStepping control how slider writes re-enter the
 * ValueChanged handlers.
 */
using EVLEREN.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Builds the hover text from stored values, chosen by the tag's effect key. The keys
        /// "EngineDrivetrain" and "ClutchGearshift" each show two stored groups on separate lines.
        /// Any other tag shows the stored value of its own group.
        /// </summary>
        private string BuildD6HoverStoredValueText(string tag)
        {
            try
            {
                string effectKey = GetD6PrototypeEffectKey(tag);
                if (string.Equals(effectKey, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                {
                    return FormatD7Value("Engine", GetD7StoredDisplayValue("Engine")) + Environment.NewLine +
                           FormatD7Value("Drivetrain", GetD7StoredDisplayValue("Drivetrain"));
                }
                if (string.Equals(effectKey, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                {
                    return FormatD7Value("ClutchEngagement", GetD7StoredDisplayValue("ClutchEngagement")) + Environment.NewLine +
                           FormatD7Value("GearboxShifts", GetD7StoredDisplayValue("GearboxShifts"));
                }
                // Any key not matched above falls through to the tag's single group; the key
                // comparisons ignore case.
                string group = GetD6PrototypeGroup(tag);
                return FormatD7Value(group, GetD7StoredDisplayValue(group));
            }
            catch
            {
                // Any exception from the lookups or formatting turns into this fixed text rather
                // than reaching the mouse handler.
                return "0.50";
            }
        }

        /// <summary>
        /// Works like BuildD6HoverStoredValueText, but it reads current display values rather than
        /// stored ones and adds a label after " | ". The two combined keys use fixed labels. Other
        /// tags get the text from GetD6PrototypeEffectsForGroup.
        /// </summary>
        private string BuildD6HoverValueText(string tag)
        {
            try
            {
                string effectKey = GetD6PrototypeEffectKey(tag);
                if (string.Equals(effectKey, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                {
                    return FormatD7Value("Engine", GetD7DisplayValue("Engine")) + " | Engine" + Environment.NewLine +
                           FormatD7Value("Drivetrain", GetD7DisplayValue("Drivetrain")) + " | Drivetrain";
                }
                if (string.Equals(effectKey, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                {
                    return FormatD7Value("ClutchEngagement", GetD7DisplayValue("ClutchEngagement")) + " | Clutch Engagement" + Environment.NewLine +
                           FormatD7Value("GearboxShifts", GetD7DisplayValue("GearboxShifts")) + " | Gearbox Shifts";
                }
                string group = GetD6PrototypeGroup(tag);
                return FormatD7Value(group, GetD7DisplayValue(group)) + " | " + GetD6PrototypeEffectsForGroup(group);
            }
            catch
            {
                return "0.50 | EVLEREN";
            }
        }

        /// <summary>
        /// Puts the hover frame 22 px right of and 18 px below the pointer. It flips to the
        /// opposite side when the frame would pass 1262 px across or 704 px down, then keeps a 14
        /// px margin. Example: pointer X 1200 with width 330 gives left 1222; 1222 + 330 &gt; 1262,
        /// so left becomes 1200 − 330 − 22 = 848.
        /// </summary>
        private void PositionRigDetailHoverInfo(System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (RigDetailHoverInfoFrame == null || RigTuningDetailCanvas == null || e == null)
                {
                    return;
                }

                Point p = e.GetPosition(RigTuningDetailCanvas);
                // Before the frame has been laid out, ActualWidth and ActualHeight can be 0. Any
                // size of 40 or less uses the 330 × 92 estimate instead.
                double width = RigDetailHoverInfoFrame.ActualWidth > 40 ? RigDetailHoverInfoFrame.ActualWidth : 330;
                double height = RigDetailHoverInfoFrame.ActualHeight > 40 ? RigDetailHoverInfoFrame.ActualHeight : 92;
                double left = p.X + 22;
                double top = p.Y + 18;

                if (left + width > 1262)
                {
                    left = p.X - width - 22;
                }
                // Flipping left near the left edge can give a negative position, so the frame is
                // clamped to the margin.
                if (left < 14)
                {
                    left = 14;
                }
                // The vertical check mirrors the horizontal one: it flips above the pointer and
                // then clamps to the top margin.
                if (top + height > 704)
                {
                    top = p.Y - height - 18;
                }
                if (top < 14)
                {
                    top = 14;
                }

                Canvas.SetLeft(RigDetailHoverInfoFrame, left);
                Canvas.SetTop(RigDetailHoverInfoFrame, top);
            }
            catch { }
        }

        /// <summary>
        /// Stops the dot's pulse only when no drag is running, so the dot being dragged keeps
        /// pulsing when the pointer slips off it. A null sender is treated as an empty tag.
        /// </summary>
        private void RigDetailDot_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Button dot = sender as Button;
            if (!_rigD6Dragging)
            {
                StopD6DotPulse(dot);
            }
            // Wheel hint tags also hide the hints for the corner named by the tag.
            if (IsD6WheelHintTag(dot == null ? string.Empty : dot.Tag as string))
            {
                SetD6WheelHintsVisible(false, GetD6WheelCornerFromTag(dot == null ? string.Empty : dot.Tag as string));
            }
            HideRigDetailHoverInfo();
        }

        /// <summary>
        /// Fades the frame from its current opacity to 0 over 90 ms, then collapses it in
        /// Completed. If setting up the animation throws, the frame is collapsed at once.
        /// </summary>
        private void HideRigDetailHoverInfo()
        {
            try
            {
                if (RigDetailHoverInfoFrame == null)
                {
                    return;
                }

                // Starting from the current Opacity, rather than from 1, keeps a frame that is
                // only partly faded from jumping.
                DoubleAnimation fadeOut = new DoubleAnimation(RigDetailHoverInfoFrame.Opacity, 0, TimeSpan.FromMilliseconds(90));
                fadeOut.Completed += delegate
                {
                    try
                    {
                        if (RigDetailHoverInfoFrame != null)
                        {
                            RigDetailHoverInfoFrame.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch { }
                };
                // This replaces any running opacity animation. With the default HoldEnd fill, the
                // animated opacity stays at 0 after completion until another animation is started
                // on this property.
                RigDetailHoverInfoFrame.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            catch
            {
                if (RigDetailHoverInfoFrame != null)
                {
                    RigDetailHoverInfoFrame.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Ignores buttons whose tag is not a prototype tag. A double click resets the handle to
        /// its stored value. A single press starts a drag.
        /// </summary>
        private void RigDetailDot_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                string tag = button == null ? null : button.Tag as string;
                if (!IsD6PrototypeTag(tag))
                {
                    return;
                }

                // This is the second press of a double click. The first press has already gone
                // through the drag branch, and its release through FinishD6HandleDrag, so only the
                // reset is left to do here.
                if (e.ClickCount >= 2)
                {
                    ConfigureD6ActiveGroupsForTag(tag);
                    SelectD6PrototypeHandle(button, tag, GetButtonToolTipText(button));
                    ResetD6PrototypeHandleToStoredValue(tag);
                    ResetD6ButtonDragTransform(button);
                    UpdateRigDetailHoverValueText(button);
                    e.Handled = true;
                    return;
                }

                // The drag fields set here are read by every following move event. They are
                // cleared in FinishD6HandleDrag.
                _rigD6DragButton = button;
                ConfigureD6ActiveGroupsForTag(tag);
                _rigD6DragStart = e.GetPosition(RigTuningDetailCanvas);
                // Start values are captured once, so each move computes from the drag origin
                // rather than adding to the last value. This keeps snapping from building up error
                // over many moves.
                _rigD6DragStartValue = GetD6PrototypeValue(_rigD6ActiveGroup);
                // With no secondary group, 0.5 is stored as a neutral start and is not used.
                _rigD6DragStartSecondaryValue = string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup) ? 0.5 : GetD6PrototypeValue(_rigD6ActiveSecondaryGroup);
                // Clearing the lock lets a dual-axis handle choose its axis afresh on each drag.
                _rigD6DualAxisLock = string.Empty;
                _rigD6Dragging = true;
                SelectD6PrototypeHandle(button, tag, GetButtonToolTipText(button));
                if (button != null)
                {
                    ResetD6ButtonDragTransform(button);
                    // SubTree capture keeps move and release events going to this button while the
                    // pointer is outside it. Without it, a fast drag would stop updating.
                    Mouse.Capture(button, CaptureMode.SubTree);
                }
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Moves the hover frame on every move. Values change only while a drag is running, and
        /// only for the button that started it.
        /// </summary>
        private void RigDetailDot_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                PositionRigDetailHoverInfo(e);

                Button button = sender as Button;
                string tag = button == null ? null : button.Tag as string;
                // Matching against _rigD6DragButton keeps a second dot that receives moves during
                // a drag from changing values.
                if (!_rigD6Dragging || button == null || button != _rigD6DragButton || !IsD6PrototypeTag(tag))
                {
                    return;
                }

                Point current = e.GetPosition(RigTuningDetailCanvas);
                double dx = current.X - _rigD6DragStart.X;
                double dy = current.Y - _rigD6DragStart.Y;

                double offsetX;
                double offsetY;
                double steeringAngle;
                // A dual-axis handle locks to the first axis whose movement reaches 7 px, and ties
                // go to vertical. Example: dx 5 and dy −8 give a maximum of 8, and 8 ≥ 5, so the
                // lock is "Vertical".
                if (IsD6DualAxisHandle(tag))
                {
                    double absX = Math.Abs(dx);
                    double absY = Math.Abs(dy);
                    if (string.IsNullOrWhiteSpace(_rigD6DualAxisLock) && Math.Max(absX, absY) >= 7)
                    {
                        _rigD6DualAxisLock = absY >= absX ? "Vertical" : "Horizontal";
                    }

                    offsetX = 0;
                    offsetY = 0;
                    steeringAngle = 0;
                    // Horizontal movement changes the secondary group. It is clamped to ±48 px,
                    // and 96 px spans 1.0, so the full throw is ±0.5. Example: start 0.5 with dx
                    // 30 gives 0.5 + 0.3125 = 0.8125 before snapping.
                    if (string.Equals(_rigD6DualAxisLock, "Horizontal", StringComparison.OrdinalIgnoreCase))
                    {
                        double clampedX = Clamp(dx, -48, 48);
                        offsetX = clampedX;
                        double steeringValue = Clamp01(_rigD6DragStartSecondaryValue + (clampedX / 96.0));
                        SetD6PrototypeValue(_rigD6ActiveSecondaryGroup, SnapD7VisualDragValue(_rigD6ActiveSecondaryGroup, steeringValue));
                    }
                    else
                    {
                        // Until the lock is set, clampedY is 0, so the value stays at its start
                        // and the handle does not move. Dragging upward (negative dy) raises the
                        // value: start 0.4 with dy −48 gives 0.9.
                        double clampedY = string.Equals(_rigD6DualAxisLock, "Vertical", StringComparison.OrdinalIgnoreCase) ? Clamp(dy, -48, 48) : 0;
                        offsetY = clampedY;
                        double loadValue = Clamp01(_rigD6DragStartValue - (clampedY / 96.0));
                        SetD6PrototypeValue(_rigD6ActiveGroup, SnapD7VisualDragValue(_rigD6ActiveGroup, loadValue));
                    }

                    ApplyD6PrototypeVisuals();
                    // The panel always shows the primary group's value, even when the horizontal
                    // axis changed the secondary group.
                    UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
                }
                else
                {
                    // Other handles map dx and dy to a value through CalculateD6DragPreview, which
                    // also returns the handle offset and the steering angle. The result is then
                    // snapped to the same 0.05 panel grid.
                    double nextValue = CalculateD6DragPreview(tag, dx, dy, _rigD6DragStartValue, out offsetX, out offsetY, out steeringAngle);
                    nextValue = SnapD7VisualDragValue(_rigD6ActiveGroup, nextValue);
                    SetD6PrototypeValue(_rigD6ActiveGroup, nextValue);
                    ApplyD6PrototypeVisuals();
                    UpdateD6PrototypePanel(nextValue, true);
                }
                UpdateRigDetailHoverValueText(button);
                // Passing null to BeginAnimation removes a running animation, such as a snap back
                // from an earlier drag. That animation would otherwise override the X and Y values
                // set below.
                TranslateTransform dragTransform = EnsureD6DragTransform(button);
                if (dragTransform != null)
                {
                    dragTransform.BeginAnimation(TranslateTransform.XProperty, null);
                    dragTransform.BeginAnimation(TranslateTransform.YProperty, null);
                    dragTransform.X = offsetX;
                    dragTransform.Y = offsetY;
                }
                // Steering, accessory and pedal visuals follow the raw pointer offsets, and each
                // is undone in FinishD6HandleDrag.
                ApplyD6SteeringDragAngle(steeringAngle);
                ApplyD6AccessoryDrag(tag, dx, dy);
                ApplyD6PedalPressDrag(tag);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Releasing the button ends any drag, and the event is marked handled whether or not a
        /// drag was running.
        /// </summary>
        private void RigDetailDot_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                FinishD6HandleDrag();
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Snaps each drag visual back, then releases the capture. The finally block clears the
        /// drag fields even if a snap back throws, so the next press starts fresh and stray move
        /// events are ignored.
        /// </summary>
        private void FinishD6HandleDrag()
        {
            try
            {
                Button button = _rigD6DragButton;
                if (button != null)
                {
                    SnapD6ButtonDragTransformBack(button);
                    if (button.IsMouseCaptured)
                    {
                        button.ReleaseMouseCapture();
                    }
                }
                SnapD6SteeringDragBack();
                SnapD6AccessoryDragBack();
                // The tag is read before the finally block clears _rigD6DragButton. With no drag
                // button, null is passed.
                SnapD6PedalPressBack(button == null ? null : button.Tag as string);
            }
            catch { }
            finally
            {
                _rigD6Dragging = false;
                _rigD6DragButton = null;
                _rigD6DualAxisLock = string.Empty;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, rounds that result to 4 decimals, then clamps to
        /// the binding range, or to 0–1 without one. Example: 0.437 with step 0.05 gives 8.74,
        /// which rounds to 9, giving 0.45. The 4-decimal rounding removes floating-point remainders
        /// such as 0.45000000000000007.
        /// </summary>
        private double SnapD7PanelValue(string group, double panelValue, double step)
        {
            try
            {
                // A step of zero or less returns the value unchanged and unclamped.
                if (step <= 0)
                {
                    return panelValue;
                }

                RigD7SettingBinding binding = GetD7BindingForGroup(group);
                // The binding's range is used only when both the binding and Plugin exist.
                // Otherwise the range is 0–1.
                double min = binding != null && Plugin != null ? binding.Minimum : 0;
                double max = binding != null && Plugin != null ? binding.Maximum : 1;
                double snapped = Math.Round(Math.Round(panelValue / step, MidpointRounding.AwayFromZero) * step, 4, MidpointRounding.AwayFromZero);
                return Clamp(snapped, min, max);
            }
            catch
            {
                return panelValue;
            }
        }

        /// <summary>
        /// Converts a visual drag value to panel units, snaps it to 0.05 there, then converts it
        /// back. This way handle drags land on the same values the panel slider produces. Without a
        /// binding, the visual value is snapped directly in 0–1.
        /// </summary>
        private double SnapD7VisualDragValue(string group, double visualValue)
        {
            try
            {
                RigD7SettingBinding binding = GetD7BindingForGroup(group);
                if (binding != null && Plugin != null)
                {
                    double panelValue = DenormalizeD7VisualValue(binding, visualValue);
                    double snappedPanelValue = SnapD7PanelValue(group, panelValue, 0.05);
                    return NormalizeD7RealValue(binding, snappedPanelValue);
                }
                return SnapD7PanelValue(group, visualValue, 0.05);
            }
            catch
            {
                // On failure, the drag value is kept but limited to 0–1.
                return Clamp01(visualValue);
            }
        }

        /// <summary>
        /// Clamps a panel value to the binding range before converting it to a visual value.
        /// Without a binding or Plugin, the value is only limited to 0–1.
        /// </summary>
        private double ConvertD7PanelValueToVisual(string group, double panelValue)
        {
            RigD7SettingBinding binding = GetD7BindingForGroup(group);
            if (binding == null || Plugin == null)
            {
                return Clamp01(panelValue);
            }
            return NormalizeD7RealValue(binding, Clamp(panelValue, binding.Minimum, binding.Maximum));
        }

        /// <summary>
        /// With a binding and Plugin, the result comes from GetD7DisplayValue for the group. The
        /// visualValue argument is used only in the 0–1 fallback.
        /// </summary>
        private double ConvertD7VisualValueToPanel(string group, double visualValue)
        {
            if (GetD7BindingForGroup(group) == null || Plugin == null)
            {
                return Clamp01(visualValue);
            }
            return GetD7DisplayValue(group);
        }

        /// <summary>
        /// Gives the slider the binding's range and tick, using 0.01 when the binding's Tick is
        /// zero or less. Without a binding or Plugin, it gets 0–1. Small and large changes are 0.01
        /// and 0.05 in both cases.
        /// </summary>
        private void ConfigureD7PanelSlider(Slider slider, string group)
        {
            if (slider == null)
            {
                return;
            }
            RigD7SettingBinding binding = GetD7BindingForGroup(group);
            if (binding != null && Plugin != null)
            {
                slider.Minimum = binding.Minimum;
                slider.Maximum = binding.Maximum;
                slider.SmallChange = 0.01;
                slider.LargeChange = 0.05;
                slider.TickFrequency = binding.Tick <= 0 ? 0.01 : binding.Tick;
            }
            else
            {
                slider.Minimum = 0;
                slider.Maximum = 1;
                slider.SmallChange = 0.01;
                slider.LargeChange = 0.05;
                slider.TickFrequency = 0.01;
            }
        }

        /// <summary>
        /// Shows the binding's property name, or fixed text when the group has no binding or the
        /// name is blank.
        /// </summary>
        private string GetD7BindingLabel(string group)
        {
            RigD7SettingBinding binding = GetD7BindingForGroup(group);
            if (binding != null && !string.IsNullOrWhiteSpace(binding.PropertyName))
            {
                return binding.PropertyName;
            }
            return "no direct setting";
        }

        /// <summary>
        /// Snaps the new value to 0.05 unless a wheel step is running. It writes a changed result
        /// back under _rigD6UpdatingSlider, so the nested ValueChanged returns at once. It then
        /// stores the visual value and redraws. Example: binding 0–2, slider dragged to 1.234,
        /// becomes 1.25.
        /// </summary>
        private void RigD6PrototypeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_rigD6UpdatingSlider)
                {
                    return;
                }

                // While _rigD7PanelSliderTrackStepping is set, the value already comes from a
                // deliberate step and is used exactly as given.
                double snapped = _rigD7PanelSliderTrackStepping ? e.NewValue : SnapD7PanelValue(_rigD6ActiveGroup, e.NewValue, 0.05);
                Slider slider = sender as Slider;
                if (!_rigD7PanelSliderTrackStepping && slider != null && Math.Abs(slider.Value - snapped) > 0.000001)
                {
                    _rigD6UpdatingSlider = true;
                    slider.Value = snapped;
                    _rigD6UpdatingSlider = false;
                }

                double visualValue = ConvertD7PanelValueToVisual(_rigD6ActiveGroup, snapped);
                SetD6PrototypeValue(_rigD6ActiveGroup, visualValue);
                ApplyD6PrototypeVisuals();
                // Passes false here, where the handle-drag path passes true, so
                // UpdateD6PrototypePanel can tell slider edits from drags.
                UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), false);
            }
            catch
            {
                // Clearing the flag after a failure keeps a throw inside the write-back from
                // leaving both slider handlers switched off.
                _rigD6UpdatingSlider = false;
            }
        }

        /// <summary>
        /// Does the same for the second slider, which edits the secondary group. It does nothing
        /// when no secondary group is active, and the panel is still refreshed from the primary
        /// group's value.
        /// </summary>
        private void RigD6PrototypeSlider2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_rigD6UpdatingSlider || string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup))
                {
                    return;
                }

                double snapped = _rigD7PanelSliderTrackStepping ? e.NewValue : SnapD7PanelValue(_rigD6ActiveSecondaryGroup, e.NewValue, 0.05);
                Slider slider = sender as Slider;
                if (!_rigD7PanelSliderTrackStepping && slider != null && Math.Abs(slider.Value - snapped) > 0.000001)
                {
                    _rigD6UpdatingSlider = true;
                    slider.Value = snapped;
                    _rigD6UpdatingSlider = false;
                }

                double visualValue = ConvertD7PanelValueToVisual(_rigD6ActiveSecondaryGroup, snapped);
                SetD6PrototypeValue(_rigD6ActiveSecondaryGroup, visualValue);
                ApplyD6PrototypeVisuals();
                UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), false);
            }
            catch
            {
                _rigD6UpdatingSlider = false;
            }
        }

        /// <summary>
        /// Attaches the shared wheel handler to the two main sliders and their text boxes through
        /// the wheel adapter. It then adds the advanced panel's host handler and the press, release
        /// and capture handlers on the four advanced sliders.
        /// </summary>
        private void InstallRigD7PanelMouseWheelHandlers()
        {
            try
            {
                string wheelTextBinding;
                RigDetailPanelWheelAdapter.TryInstallWheelHandlers(
                    new UIElement[]
                    {
                        RigD6PrototypeSlider,
                        RigD6PrototypeSlider2,
                        RigD6SelectedValue,
                        RigD6SelectedValue2
                    },
                    new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel),
                    out wheelTextBinding);
                RegisterRigD7AdvancedWheelHostHandler(RigD7AdvancedContentPanel);
                RegisterRigD7AdvancedInputHandlers(RigD7AdvancedSlider1);
                RegisterRigD7AdvancedInputHandlers(RigD7AdvancedSlider2);
                RegisterRigD7AdvancedInputHandlers(RigD7AdvancedSlider3);
                RegisterRigD7AdvancedInputHandlers(RigD7AdvancedSlider4);
            }
            catch { }
        }

        /// <summary>
        /// Removes the handler first, so that calling this more than once does not stack copies. A
        /// new delegate instance still removes the old one because delegates compare by target and
        /// method. Passing true also delivers wheel events that child parts of the control have
        /// already handled.
        /// </summary>
        private void RegisterRigD7PanelMouseWheelHandler(UIElement element)
        {
            try
            {
                if (element == null)
                {
                    return;
                }
                element.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel));
                element.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel));
                element.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel), true);
            }
            catch { }
        }

        /// <summary>
        /// Like RegisterRigD7PanelMouseWheelHandler, but the host panel also listens on the
        /// bubbling MouseWheel event, again including events that are already handled.
        /// </summary>
        private void RegisterRigD7AdvancedWheelHostHandler(UIElement element)
        {
            try
            {
                if (element == null)
                {
                    return;
                }
                element.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel));
                element.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel));
                element.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel), true);
                element.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(RigD7PanelSlider_PreviewMouseWheel), true);
            }
            catch { }
        }

        /// <summary>
        /// Removes both the CLR-event and the AddHandler subscriptions for each handler. It then
        /// re-adds the press, release and lost-capture handlers with handled events included, so
        /// that a repeated call leaves one copy of each. The double-click handler is only removed
        /// here; none is attached.
        /// </summary>
        private void RegisterRigD7AdvancedInputHandlers(UIElement element)
        {
            try
            {
                if (element == null)
                {
                    return;
                }

                Slider advancedSlider = element as Slider;
                if (advancedSlider != null)
                {
                    advancedSlider.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonDown);
                    advancedSlider.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonUp);
                    advancedSlider.LostMouseCapture -= new MouseEventHandler(RigD6PrototypeSlider_LostMouseCapture);
                    advancedSlider.PreviewMouseDoubleClick -= new MouseButtonEventHandler(RigD6PrototypeSlider_MouseDoubleClick);
                    advancedSlider.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonDown));
                    advancedSlider.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonUp));
                    advancedSlider.RemoveHandler(UIElement.LostMouseCaptureEvent, new MouseEventHandler(RigD6PrototypeSlider_LostMouseCapture));
                    advancedSlider.RemoveHandler(Control.PreviewMouseDoubleClickEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_MouseDoubleClick));
                    advancedSlider.RemoveHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_MouseDoubleClick));
                    advancedSlider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonDown), true);
                    advancedSlider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(RigD6PrototypeSlider_PreviewMouseLeftButtonUp), true);
                    advancedSlider.AddHandler(UIElement.LostMouseCaptureEvent, new MouseEventHandler(RigD6PrototypeSlider_LostMouseCapture), true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared wheel handler. It ignores events that are already handled unless the sender or
        /// the original source is one of the panel inputs. It then reads the nudge and routes it:
        /// advanced inputs first, then the main sliders, then the advanced sliders, then the text
        /// boxes.
        /// </summary>
        private void RigD7PanelSlider_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    return;
                }

                DependencyObject source = e.OriginalSource as DependencyObject;
                DependencyObject senderObject = sender as DependencyObject;
                if (e.Handled && !IsD7PanelWheelInput(senderObject) && !IsSourceInsideD7AdvancedInputElement(source))
                {
                    return;
                }

                int direction;
                double step;
                string eventKind;
                // When the adapter gives no nudge, the event is left unhandled so that normal
                // scrolling can go on.
                if (!RigDetailPanelWheelAdapter.TryGetWheelNudge(e, out direction, out step, out eventKind))
                {
                    return;
                }

                // The source is checked first because, on the host panel, the sender is the panel
                // itself. Only the source then shows which advanced input sits under the pointer.
                if (TryHandleD7AdvancedInputWheel(source, direction, step))
                {
                    e.Handled = true;
                    return;
                }

                Slider slider = sender as Slider;
                if (slider != null)
                {
                    if (slider == RigD6PrototypeSlider || slider == RigD6PrototypeSlider2)
                    {
                        ApplyD7PanelSliderTrackStep(slider, direction, step);
                        e.Handled = true;
                        return;
                    }
                    else if (slider == RigD7AdvancedSlider1 || slider == RigD7AdvancedSlider2 || slider == RigD7AdvancedSlider3 || slider == RigD7AdvancedSlider4)
                    {
                        ApplyD7AdvancedSliderWheelStep(slider, direction, step);
                        e.Handled = true;
                        return;
                    }
                }

                TextBox box = sender as TextBox;
                if (box != null && ApplyD7PanelTextBoxWheelStep(box, direction, step))
                {
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches a text box to its slider. The two main boxes also pass their group for snapping,
        /// which the advanced boxes do not need. Unknown boxes return false.
        /// </summary>
        private bool ApplyD7PanelTextBoxWheelStep(TextBox box, int direction, double step)
        {
            try
            {
                if (box == null || direction == 0)
                {
                    return false;
                }

                if (box == RigD6SelectedValue)
                {
                    return ApplyD7PanelTextBoxWheelStep(box, RigD6PrototypeSlider, _rigD6ActiveGroup, direction, step);
                }
                if (box == RigD6SelectedValue2)
                {
                    return ApplyD7PanelTextBoxWheelStep(box, RigD6PrototypeSlider2, _rigD6ActiveSecondaryGroup, direction, step);
                }
                if (box == RigD7AdvancedValue1)
                {
                    return ApplyD7AdvancedTextBoxWheelStep(box, RigD7AdvancedSlider1, direction, step);
                }
                if (box == RigD7AdvancedValue2)
                {
                    return ApplyD7AdvancedTextBoxWheelStep(box, RigD7AdvancedSlider2, direction, step);
                }
                if (box == RigD7AdvancedValue3)
                {
                    return ApplyD7AdvancedTextBoxWheelStep(box, RigD7AdvancedSlider3, direction, step);
                }
                if (box == RigD7AdvancedValue4)
                {
                    return ApplyD7AdvancedTextBoxWheelStep(box, RigD7AdvancedSlider4, direction, step);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks up from the wheel source through GetD7InputRouteParent until it reaches an
        /// advanced slider or value box. Sliders step at once; value boxes first commit their text.
        /// A direction of 0 or a walk with no match returns false.
        /// </summary>
        private bool TryHandleD7AdvancedInputWheel(DependencyObject source, int direction, double step)
        {
            try
            {
                while (source != null && direction != 0)
                {
                    if (source == RigD7AdvancedSlider1)
                    {
                        ApplyD7AdvancedSliderWheelStep(RigD7AdvancedSlider1, direction, step);
                        return true;
                    }
                    if (source == RigD7AdvancedSlider2)
                    {
                        ApplyD7AdvancedSliderWheelStep(RigD7AdvancedSlider2, direction, step);
                        return true;
                    }
                    if (source == RigD7AdvancedSlider3)
                    {
                        ApplyD7AdvancedSliderWheelStep(RigD7AdvancedSlider3, direction, step);
                        return true;
                    }
                    if (source == RigD7AdvancedSlider4)
                    {
                        ApplyD7AdvancedSliderWheelStep(RigD7AdvancedSlider4, direction, step);
                        return true;
                    }
                    if (source == RigD7AdvancedValue1)
                    {
                        return ApplyD7AdvancedTextBoxWheelStep(RigD7AdvancedValue1, RigD7AdvancedSlider1, direction, step);
                    }
                    if (source == RigD7AdvancedValue2)
                    {
                        return ApplyD7AdvancedTextBoxWheelStep(RigD7AdvancedValue2, RigD7AdvancedSlider2, direction, step);
                    }
                    if (source == RigD7AdvancedValue3)
                    {
                        return ApplyD7AdvancedTextBoxWheelStep(RigD7AdvancedValue3, RigD7AdvancedSlider3, direction, step);
                    }
                    if (source == RigD7AdvancedValue4)
                    {
                        return ApplyD7AdvancedTextBoxWheelStep(RigD7AdvancedValue4, RigD7AdvancedSlider4, direction, step);
                    }
                    source = GetD7InputRouteParent(source);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses the same upward walk to tell whether the source sits inside any of the twelve panel
        /// sliders or value boxes.
        /// </summary>
        private bool IsD7PanelWheelInput(DependencyObject source)
        {
            try
            {
                while (source != null)
                {
                    if (source == RigD6PrototypeSlider ||
                        source == RigD6PrototypeSlider2 ||
                        source == RigD6SelectedValue ||
                        source == RigD6SelectedValue2 ||
                        source == RigD7AdvancedSlider1 || source == RigD7AdvancedSlider2 || source == RigD7AdvancedSlider3 || source == RigD7AdvancedSlider4 ||
                        source == RigD7AdvancedValue1 || source == RigD7AdvancedValue2 || source == RigD7AdvancedValue3 || source == RigD7AdvancedValue4)
                    {
                        return true;
                    }
                    source = GetD7InputRouteParent(source);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Commits the typed text before stepping: it parses, snaps to the step within the group,
        /// clamps to the slider, then steps from there. Example: text "0.43" with step 0.05 is
        /// committed as 0.45 and then stepped. Unparsable text is skipped, and stepping starts from
        /// the slider's current value.
        /// </summary>
        private bool ApplyD7PanelTextBoxWheelStep(TextBox box, Slider slider, string group, int direction, double step)
        {
            try
            {
                if (box == null || slider == null || direction == 0 || string.IsNullOrWhiteSpace(group))
                {
                    return false;
                }

                double value;
                string unit;
                if (RigDetailPanelTextCommitAdapter.TryParsePanelText(box.Text, out value, out unit))
                {
                    double committedPanelValue = SnapD7PanelValue(group, value, step);
                    double clamped = Clamp(committedPanelValue, slider.Minimum, slider.Maximum);
                    if (Math.Abs(slider.Value - clamped) > 0.000001)
                    {
                        // Setting the flag makes the slider's ValueChanged keep this committed
                        // value as it is instead of snapping it again to 0.05.
                        _rigD7PanelSliderTrackStepping = true;
                        slider.Value = clamped;
                        _rigD7PanelSliderTrackStepping = false;
                    }
                }

                ApplyD7PanelSliderTrackStep(slider, direction, step);
                // Selecting all the text lets the user type over the stepped value at once.
                box.SelectAll();
                return true;
            }
            catch
            {
                // Clears the flag so that a failure cannot leave the panel sliders without
                // snapping.
                _rigD7PanelSliderTrackStepping = false;
                return false;
            }
        }

        /// <summary>
        /// Commits the typed text like ApplyD7PanelTextBoxWheelStep, but uses the adapter's
        /// ClampAndRound with no group snapping and no guard flag. It returns true even when the
        /// text does not parse.
        /// </summary>
        private bool ApplyD7AdvancedTextBoxWheelStep(TextBox box, Slider slider, int direction, double step)
        {
            try
            {
                if (box == null || slider == null || direction == 0)
                {
                    return false;
                }

                double value;
                string unit;
                if (RigDetailPanelTextCommitAdapter.TryParsePanelText(box.Text, out value, out unit))
                {
                    double clamped = RigDetailPanelTextCommitAdapter.ClampAndRound(value, slider.Minimum, slider.Maximum);
                    if (Math.Abs(slider.Value - clamped) > 0.000001)
                    {
                        slider.Value = clamped;
                    }
                }

                ApplyD7AdvancedSliderWheelStep(slider, direction, step);
                box.SelectAll();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handles wheel events on the advanced content panel only when the original source is
        /// inside one of its inputs. Events anywhere else keep their normal scrolling.
        /// </summary>
        private void RigD7AdvancedContentPanel_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    return;
                }

                DependencyObject source = e.OriginalSource as DependencyObject;
                if (!IsSourceInsideD7AdvancedInputElement(source))
                {
                    return;
                }

                int direction;
                double step;
                string eventKind;
                if (RigDetailPanelWheelAdapter.TryGetWheelNudge(e, out direction, out step, out eventKind) &&
                    TryHandleD7AdvancedInputWheel(source, direction, step))
                {
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Wheel steps and track steps on advanced sliders both go to ApplyD7AdvancedSliderNudge.
        /// </summary>
        private void ApplyD7AdvancedSliderWheelStep(Slider slider, int direction, double step)
        {
            ApplyD7AdvancedSliderNudge(slider, direction, step);
        }

        private void ApplyD7AdvancedSliderTrackStep(Slider slider, int direction, double step)
        {
            ApplyD7AdvancedSliderNudge(slider, direction, step);
        }

        /// <summary>
        /// Steps the slider by the resolved step, clamps it, rounds it to 4 decimals and clamps
        /// again. Example: 0.97 + 0.05 = 1.02 against a maximum of 1 gives 1. Sliders whose Tag
        /// holds no property name are left alone.
        /// </summary>
        private void ApplyD7AdvancedSliderNudge(Slider slider, int direction, double step)
        {
            try
            {
                if (slider == null || direction == 0)
                {
                    return;
                }

                string propertyName = slider.Tag as string;
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    return;
                }

                double effectiveStep = ResolveD7AdvancedWheelStep(propertyName, step);
                double next = slider.Value + (direction < 0 ? -effectiveStep : effectiveStep);
                double clamped = Clamp(next, slider.Minimum, slider.Maximum);
                clamped = Clamp(Math.Round(clamped, 4, MidpointRounding.AwayFromZero), slider.Minimum, slider.Maximum);

                // The nudging flag is on while the value changes, and the finally block always
                // clears it.
                _rigD7AdvancedSliderNudging = true;
                if (Math.Abs(slider.Value - clamped) > 0.000001)
                {
                    slider.Value = clamped;
                }
                else
                {
                    // When the value is already at a limit, no ValueChanged would fire. The
                    // handler is therefore called directly with equal old and new values, so its
                    // follow-up work still runs.
                    RigD7AdvancedSlider_ValueChanged(slider, new RoutedPropertyChangedEventArgs<double>(slider.Value, slider.Value));
                }
            }
            catch { }
            finally
            {
                _rigD7AdvancedSliderNudging = false;
            }
        }

        /// <summary>
        /// Speed settings step in whole units of 1.0. Other settings use the given step, or 0.05
        /// when that step is zero or less.
        /// </summary>
        private static double ResolveD7AdvancedWheelStep(string propertyName, double fallbackStep)
        {
            try
            {
                if (IsD7AdvancedIntegerSpeedSetting(propertyName))
                {
                    return 1.0;
                }

                return fallbackStep > 0 ? fallbackStep : 0.05;
            }
            catch
            {
                return fallbackStep > 0 ? fallbackStep : 0.05;
            }
        }

        /// <summary>
        /// A name counts as a speed setting when it contains "Kmh" or "Speed" in any case. A null
        /// name is treated as empty and never counts.
        /// </summary>
        private static bool IsD7AdvancedIntegerSpeedSetting(string propertyName)
        {
            string clean = propertyName ?? string.Empty;
            return clean.IndexOf("Kmh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   clean.IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
