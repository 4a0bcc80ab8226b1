/*
 * Handles mouse input on the rig panel's sliders and on the overview canvas. A double-click on a
 * prototype slider's thumb resets it to the stored group value, a click on a slider's track steps
 * the value and starts an auto-repeat, and a right-click on the overview can stage a test pulse
 * and then suppress hover on that zone. Tree walks try the visual parent first, then the logical
 * or templated parent, to find thumbs, sliders and test-pulse buttons from an event's source. Two
 * sets of instance fields record the last click, so double-clicks can still be detected when
 * ClickCount is not reported. The repeat timer, its slider and its direction are further shared
 * state, and StopD7PanelSliderRepeat clears them. Most methods swallow exceptions and return
 * false, null or an empty string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVLEREN.UI;
using EVLEREN.Core.Setup;

namespace EVLEREN {
	public partial class EVLERENSettingsControl : UserControl {

/// <summary>
/// True only when the slider is one of the four advanced sliders, compared by reference; a null
/// slider returns false.
/// </summary>
private bool IsD7AdvancedSlider(System.Windows.Controls.Slider slider) {
    return slider == RigD7AdvancedSlider1
        || slider == RigD7AdvancedSlider2
        || slider == RigD7AdvancedSlider3
        || slider == RigD7AdvancedSlider4;
}

/// <summary>
/// Walks up from the source and returns true as soon as it reaches one of the four advanced sliders
/// or one of their four paired value elements; reaching the root or hitting any exception ends the
/// walk with false.
/// </summary>
private bool IsSourceInsideD7AdvancedInputElement(System.Windows.DependencyObject source) {
    try {
        while (source != null) {
            if (object.ReferenceEquals(source, RigD7AdvancedSlider1)
                || object.ReferenceEquals(source, RigD7AdvancedSlider2)
                || object.ReferenceEquals(source, RigD7AdvancedSlider3)
                || object.ReferenceEquals(source, RigD7AdvancedSlider4)
                || object.ReferenceEquals(source, RigD7AdvancedValue1)
                || object.ReferenceEquals(source, RigD7AdvancedValue2)
                || object.ReferenceEquals(source, RigD7AdvancedValue3)
                || object.ReferenceEquals(source, RigD7AdvancedValue4)) {
                return true;
            }

            // Climbs one level; a null parent ends the loop.
            source = GetD7InputRouteParent(source);
        }
    } catch {
    }
    return false;
}

/// <summary>
/// Prefers the visual parent. When there is none, it falls back to the logical Parent and then the
/// TemplatedParent for framework elements, or to the logical Parent for content elements. It
/// returns null for other types or on any exception, and callers treat null as the top of the
/// chain.
/// </summary>
private static System.Windows.DependencyObject GetD7InputRouteParent(System.Windows.DependencyObject source) {
    try {
        if (source == null) return null;

        System.Windows.DependencyObject parent = null;
        try {
            parent = System.Windows.Media.VisualTreeHelper.GetParent(source);
        } catch {
            parent = null;
        }

        if (parent != null) return parent;

        System.Windows.FrameworkElement element = source as System.Windows.FrameworkElement;
        // The ?? operator uses TemplatedParent only when the logical Parent is null.
        if (element != null) return element.Parent ?? element.TemplatedParent;

        System.Windows.FrameworkContentElement contentElement = source as System.Windows.FrameworkContentElement;
        if (contentElement != null) return contentElement.Parent;
    } catch {
    }

    return null;
}
private bool IsD7PrimaryPanelSlider(System.Windows.Controls.Slider slider) {
    // Only the two D6/D7 prototype panel sliders are eligible for track-click nudge/reset behavior.
    return slider == RigD6PrototypeSlider || slider == RigD6PrototypeSlider2;
}



// Hit-test backstop for slider thumbs: checks whether the pointer lies over the thumb visual,
// widened by the given padding.
private static bool IsD7PointerOverSliderThumbVisual(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e, double padding) {
    try {
        if (slider == null || e == null) return false;
        // ApplyTemplate makes the template's named parts exist before FindName looks up
        // PART_Track, so even a slider that has not been laid out can yield its thumb.
        slider.ApplyTemplate();
        System.Windows.Controls.Primitives.Track track = slider.Template != null ? slider.Template.FindName("PART_Track", slider) as System.Windows.Controls.Primitives.Track : null;
        System.Windows.Controls.Primitives.Thumb thumb = track != null ? track.Thumb : null;
        if (thumb == null || !thumb.IsVisible) return false;

        System.Windows.Point p = e.GetPosition(thumb);
        // Before layout the thumb can report zero size, so 14 px stands in to keep the hit box
        // from collapsing. Example: padding 4 on a 14x14 thumb accepts points from -4 to 18 on
        // both axes, relative to the thumb's top-left corner.
        double width = thumb.ActualWidth > 0 ? thumb.ActualWidth : 14.0;
        double height = thumb.ActualHeight > 0 ? thumb.ActualHeight : 14.0;
        return p.X >= -padding
            && p.X <= width + padding
            && p.Y >= -padding
            && p.Y <= height + padding;
    } catch {
        return false;
    }
}

/// <summary>
/// Decides whether a click on a panel slider counts as hitting the dot. It does if the original
/// source is inside a Thumb, or if the pointer is within 34 px horizontally of the computed thumb
/// centre and within 22 px above or below the slider.
/// </summary>
private bool IsD7PanelSliderResetClickZone(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (slider == null || e == null) return false;

        if (IsSourceInsideSliderThumb(e.OriginalSource as System.Windows.DependencyObject)) {
            return true;
        }

        double sliderWidth = slider.ActualWidth;
        double range = slider.Maximum - slider.Minimum;
        // Zero width means there is no layout yet, and a range of zero or less would divide by
        // zero or invert the ratio, so both cases return false.
        if (sliderWidth <= 0 || range <= 0) return false;

        System.Windows.Point p = e.GetPosition(slider);
        // Assumes the track spans the full slider width. Example: Minimum 0, Maximum 2 and Value
        // 0.5 give ratio 0.25, so on a 200 px slider the centre is x = 50 and clicks from x 16 to
        // 84 qualify.
        double ratio = (slider.Value - slider.Minimum) / range;
        // Clamping keeps a value outside Minimum..Maximum from placing the centre off the slider.
        ratio = Math.Max(0.0, Math.Min(1.0, ratio));

        // Generous enough for the small dot, but still local to the slider.
        double thumbCenterX = ratio * sliderWidth;
        bool nearThumb = Math.Abs(p.X - thumbCenterX) <= 34.0;
        bool insideTrackHeightPad = p.Y >= -22.0 && p.Y <= slider.ActualHeight + 22.0;
        return nearThumb && insideTrackHeightPad;
    } catch {
        return false;
    }
}

/// <summary>
/// Returns true for the second left click of a quick pair on the same slider; with requireDotZone
/// set, the click must also land in the dot zone. Each call that reaches the fallback records this
/// click's slider, time, position and timestamp, so the call both tests the current click and arms
/// the next one.
/// </summary>
private bool IsD7PanelSliderQuickDoubleClick(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e, bool requireDotZone) {
    try {
        if (slider == null || e == null || e.ChangedButton != System.Windows.Input.MouseButton.Left) return false;
        if (requireDotZone && !IsD7PanelSliderResetClickZone(slider, e)) return false;

        // ClickCount remains the fast path when WPF provides it.
        if (e.ClickCount >= 2) return true;

        // Fallback for environments that do not preserve ClickCount for paired mouse events.
        DateTime now = DateTime.UtcNow;
        System.Windows.Point p = e.GetPosition(slider);
        // Right after a clear, the last time is DateTime.MinValue, so the gap is huge and the 500
        // ms window fails.
        double milliseconds = (now - _rigD7PanelLastClickUtc).TotalMilliseconds;
        bool sameSlider = object.ReferenceEquals(slider, _rigD7PanelLastClickSlider);
        bool withinChordSpace = Math.Abs(p.X - _rigD7PanelLastClickPosition.X) <= 24.0
            && Math.Abs(p.Y - _rigD7PanelLastClickPosition.Y) <= 24.0;

        // When the same event reaches this method again (same Timestamp, same slider), it is
        // rejected without overwriting the stored state, so one physical click cannot pair with
        // itself.
        if (e.Timestamp == _rigD7PanelLastClickTimestamp && sameSlider) return false;

        _rigD7PanelLastClickSlider = slider;
        _rigD7PanelLastClickUtc = now;
        _rigD7PanelLastClickPosition = p;
        _rigD7PanelLastClickTimestamp = e.Timestamp;
        // Example: a click at (40,10), then one at (52,14) 300 ms later on the same slider. Both
        // offsets are within 24 px and 300 lies within 0..500, so the result is true. The check
        // against 0 rejects a clock that moved backwards.
        return sameSlider && withinChordSpace && milliseconds >= 0 && milliseconds <= 500;
    } catch {
        return false;
    }
}

/// <summary>
/// Called after a reset, so the click that caused the reset cannot pair with the next click and
/// reset again.
/// </summary>
private void ClearD7PanelSliderQuickDoubleClickState() {
    _rigD7PanelLastClickSlider = null;
    _rigD7PanelLastClickUtc = DateTime.MinValue;
    _rigD7PanelLastClickPosition = new System.Windows.Point();
    _rigD7PanelLastClickTimestamp = -1;
}

/// <summary>
/// Resets a primary panel slider only when the event comes from its thumb and is the second click
/// of a quick pair. Only then does it mark the event handled and return true; any other slider
/// returns false.
/// </summary>
private bool TryResetD7PanelSliderFromDoubleClick(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (slider == null || e == null) return false;

        // The reset action must be a thumb double-click. This keeps single clicks live and
        // avoids accidental resets from double clicks elsewhere.
        if (!IsD7SliderThumbEventSource(slider, e)) return false;

        if (IsD7PrimaryPanelSlider(slider)) {
            if (!IsD7PanelSliderQuickDoubleClick(slider, e, false)) return false;
            // Stopping the repeat first releases mouse capture and keeps a running timer from
            // stepping the value after the reset.
            StopD7PanelSliderRepeat();
            if (ReferenceEquals(slider, RigD6PrototypeSlider)) {
                ResetD6PrototypeGroupToStoredValue(_rigD6ActiveGroup);
            } else if (ReferenceEquals(slider, RigD6PrototypeSlider2) && !string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup)) {
                ResetD6PrototypeGroupToStoredValue(_rigD6ActiveSecondaryGroup);
            }
            // Both click trackers are cleared, so neither the panel path nor the shared-thumb path
            // can pair a later click with this one.
            ClearD7PanelSliderQuickDoubleClickState();
            ClearD7SharedThumbDoubleClickState();
            e.Handled = true;
            return true;
        }
    } catch {
    }
    return false;
}

/// <summary>
/// Restores an advanced slider to the value recorded under its Tag key in
/// _rigD7AdvancedLoadedValues. When no value is recorded, it asks GetD7PluginSettingValue for the
/// key, passing the slider's current value as the second argument. A slider without a Tag string is
/// left alone.
/// </summary>
private void ResetD7AdvancedSliderToLoadedValue(System.Windows.Controls.Slider slider) {
    try {
        if (!IsD7AdvancedSlider(slider)) return;
        string key = slider.Tag as string;
        if (string.IsNullOrWhiteSpace(key)) return;
        double storedValue;
        if (!_rigD7AdvancedLoadedValues.TryGetValue(key, out storedValue)) {
            storedValue = GetD7PluginSettingValue(key, slider.Value);
        }
        // The value is clamped to the slider's own range and rounded by the adapter before it is
        // applied.
        double clampedStored = RigDetailPanelTextCommitAdapter.ClampAndRound(storedValue, slider.Minimum, slider.Maximum);
        // If the value already matches within 1e-6, setting Value would raise no change, so the
        // ValueChanged handler is called directly with equal old and new values and still runs for
        // this reset.
        if (Math.Abs(slider.Value - clampedStored) > 0.000001) {
            slider.Value = clampedStored;
        } else {
            RigD7AdvancedSlider_ValueChanged(slider, new RoutedPropertyChangedEventArgs<double>(clampedStored, clampedStored));
        }
    } catch {
    }
}


/// <summary>
/// Works like the panel dot-zone test but is tighter, 22 px across and 18 px above or below, and
/// applies only to advanced sliders. It also accepts a point within 4 px of the thumb's visual box,
/// which covers clicks whose original source lies outside the Thumb. Example: ratio 0.5 on a 120 px
/// slider puts the centre at 60, so x from 38 to 82 qualifies.
/// </summary>
private bool IsD7AdvancedSliderResetClickZone(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (!IsD7AdvancedSlider(slider) || e == null) return false;

        if (IsSourceInsideSliderThumb(e.OriginalSource as System.Windows.DependencyObject)
            || IsD7PointerOverSliderThumbVisual(slider, e, 4.0)) {
            return true;
        }

        double sliderWidth = slider.ActualWidth;
        double range = slider.Maximum - slider.Minimum;
        if (sliderWidth <= 0 || range <= 0) return false;

        System.Windows.Point p = e.GetPosition(slider);
        double ratio = (slider.Value - slider.Minimum) / range;
        ratio = Math.Max(0.0, Math.Min(1.0, ratio));
        double thumbCenterX = ratio * sliderWidth;
        bool nearThumb = Math.Abs(p.X - thumbCenterX) <= 22.0;
        bool insideTrackHeightPad = p.Y >= -18.0 && p.Y <= slider.ActualHeight + 18.0;
        return nearThumb && insideTrackHeightPad;
    } catch {
        return false;
    }
}

/// <summary>
/// Left-button-down entry point for the panel sliders, checked in order. First, a thumb
/// double-click resets a non-advanced slider. Next, a click in an advanced slider's dot zone
/// returns without marking the event handled, so the event continues its normal route. Otherwise a
/// track click steps once by 0.1, starts the repeat and captures the mouse.
/// </summary>
private void RigD6PrototypeSlider_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        System.Windows.Controls.Slider slider = sender as System.Windows.Controls.Slider;

        if (!IsD7AdvancedSlider(slider) && TryResetD7PanelSliderFromDoubleClick(slider, e)) {
            return;
        }

        int trackDirection;
        string refinedSliderValue;
        if (IsD7AdvancedSlider(slider) && IsD7AdvancedSliderResetClickZone(slider, e)) {
            return;
        }

        // When the adapter reports no track-click direction, the event is left untouched.
        if (!RigDetailPanelTrackClickAdapter.TryGetTrackClickDirection(slider, e, IsSourceInsideSliderThumb, out trackDirection, out refinedSliderValue)) {
            return;
        }

        ApplyD7PanelSliderTrackStep(slider, trackDirection, 0.1);
        StartD7PanelSliderRepeat(slider, trackDirection);
        try {
            // Capture routes the button-up and LostMouseCapture to this slider, and both of them
            // stop the repeat; if capture fails, the step and the repeat still stand.
            slider.CaptureMouse();
        } catch {
        }
        // Marking the preview event handled keeps the Slider's own track response from moving the
        // value a second time.
        e.Handled = true;
    } catch {
    }
}

/// <summary>
/// Stops any running repeat, whichever slider it belongs to, because the repeat state is shared.
/// </summary>
private void RigD6PrototypeSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    StopD7PanelSliderRepeat();
}

/// <summary>
/// Losing capture, for example when another element takes it, ends the repeat the same way as
/// releasing the button.
/// </summary>
private void RigD6PrototypeSlider_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e) {
    StopD7PanelSliderRepeat();
}

/// <summary>
/// Stops any earlier repeat so only one timer exists, then stores the slider and a direction
/// normalized to -1 or +1. The first tick comes 320 ms later, which separates a single click from a
/// press-and-hold.
/// </summary>
private void StartD7PanelSliderRepeat(System.Windows.Controls.Slider slider, int direction) {
    try {
        StopD7PanelSliderRepeat();
        if (slider == null || direction == 0) return;
        _rigD7PanelSliderRepeatSlider = slider;
        _rigD7PanelSliderRepeatDirection = direction < 0 ? -1 : 1;
        _rigD7PanelSliderRepeatTimer = new DispatcherTimer();
        _rigD7PanelSliderRepeatTimer.Interval = TimeSpan.FromMilliseconds(320);
        _rigD7PanelSliderRepeatTimer.Tick += RigD7PanelSliderRepeatTimer_Tick;
        _rigD7PanelSliderRepeatTimer.Start();
    } catch {
    }
}

/// <summary>
/// Each tick first asks the adapter whether the button is still pressed and stops the repeat if it
/// is not or the slider is gone. Otherwise it steps by 0.01 and shortens the interval to 85 ms.
/// Example: holding about one second gives the 0.1 click step plus roughly nine ticks, about 0.19
/// in total.
/// </summary>
private void RigD7PanelSliderRepeatTimer_Tick(object sender, EventArgs e) {
    try {
        System.Windows.Controls.Slider slider = _rigD7PanelSliderRepeatSlider;
        if (slider == null || !RigDetailPanelTrackClickAdapter.IsRepeatStillPressed()) {
            StopD7PanelSliderRepeat();
            return;
        }

        ApplyD7PanelSliderTrackStep(slider, _rigD7PanelSliderRepeatDirection, 0.01);
        if (_rigD7PanelSliderRepeatTimer != null) _rigD7PanelSliderRepeatTimer.Interval = TimeSpan.FromMilliseconds(85);
    } catch {
        StopD7PanelSliderRepeat();
    }
}

/// <summary>
/// Unsubscribing Tick means a stopped timer cannot call back. Capture is released only if the
/// repeat slider still holds it. With no repeat running, this only resets the fields.
/// </summary>
private void StopD7PanelSliderRepeat() {
    try {
        if (_rigD7PanelSliderRepeatTimer != null) {
            _rigD7PanelSliderRepeatTimer.Stop();
            _rigD7PanelSliderRepeatTimer.Tick -= RigD7PanelSliderRepeatTimer_Tick;
        }
        _rigD7PanelSliderRepeatTimer = null;
        if (_rigD7PanelSliderRepeatSlider != null && _rigD7PanelSliderRepeatSlider.IsMouseCaptured) {
            _rigD7PanelSliderRepeatSlider.ReleaseMouseCapture();
        }
        _rigD7PanelSliderRepeatSlider = null;
        _rigD7PanelSliderRepeatDirection = 0;
    } catch {
    }
}

/// <summary>
/// Moves a slider one step in the given direction. Advanced sliders hand off to their own stepper.
/// A prototype slider steps only while its group is set (the secondary group for the second slider,
/// the primary group otherwise). The result is clamped, then rounded to two decimals; for example,
/// 0.333 plus 0.1 gives 0.43.
/// </summary>
private void ApplyD7PanelSliderTrackStep(System.Windows.Controls.Slider slider, int direction, double step) {
    try {
        if (slider == null || direction == 0) return;

        // Advanced fine controls: the dot is a local stepper.
        if (IsD7AdvancedSlider(slider)) {
            ApplyD7AdvancedSliderTrackStep(slider, direction, step);
            return;
        }

        // Prototype panel sliders step only while a group is active.
        if (string.IsNullOrWhiteSpace(ReferenceEquals(slider, RigD6PrototypeSlider2) ? _rigD6ActiveSecondaryGroup : _rigD6ActiveGroup)) return;
        double value = Clamp(slider.Value + (direction < 0 ? -step : step), slider.Minimum, slider.Maximum);
        value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        // The flag is raised only around the Value assignment, and finally lowers it even if the
        // assignment throws, so it never stays set.
        _rigD7PanelSliderTrackStepping = true;
        slider.Value = value;
    } catch {
    } finally {
        _rigD7PanelSliderTrackStepping = false;
    }
}

/// <summary>
/// Resets on a MouseDoubleClick whose source is the thumb. Unlike the preview path, it neither
/// stops the repeat nor clears the shared-thumb tracker, and the primary slider resets whether or
/// not a primary group is set.
/// </summary>
private void RigD6PrototypeSlider_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        System.Windows.Controls.Slider slider = sender as System.Windows.Controls.Slider;
        if (slider == null || e == null) return;

        // Only double clicks on the thumb reset the value; single clicks stay live.
        if (!IsD7SliderThumbEventSource(slider, e)) return;

        if (ReferenceEquals(slider, RigD6PrototypeSlider)) {
            ResetD6PrototypeGroupToStoredValue(_rigD6ActiveGroup);
            ClearD7PanelSliderQuickDoubleClickState();
            e.Handled = true;
        } else if (ReferenceEquals(slider, RigD6PrototypeSlider2) && !string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup)) {
            ResetD6PrototypeGroupToStoredValue(_rigD6ActiveSecondaryGroup);
            ClearD7PanelSliderQuickDoubleClickState();
            e.Handled = true;
        }
    } catch {
    }
}

/// <summary>
/// Handler on a shared thumb template. Only primary panel sliders react, and only on the second
/// click of a quick pair.
/// </summary>
private void RigD7SharedSliderThumb_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (e == null || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        System.Windows.Controls.Slider slider = ResolveD7SliderFromSharedThumbEvent(sender, e);
        if (!IsD7PrimaryPanelSlider(slider)) return;

        // Consume the thumb click before native Slider drag handling can turn the
        // reset chord into a tiny right/left nudge.
        if (!IsD7SharedThumbQuickDoubleClick(slider, e)) return;
        ResetD7SliderFromSharedThumb(slider);
        e.Handled = true;
    } catch {
    }
}

/// <summary>
/// Resets a primary slider on any left double-click without the timing or position checks the
/// preview path applies.
/// </summary>
private void RigD7SharedSliderThumb_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (e == null || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        System.Windows.Controls.Slider slider = ResolveD7SliderFromSharedThumbEvent(sender, e);
        if (!IsD7PrimaryPanelSlider(slider)) return;

        // Fallback for environments that do not deliver the preview event.
        ResetD7SliderFromSharedThumb(slider);
        e.Handled = true;
    } catch {
    }
}

/// <summary>
/// Finds the owning slider from the sender's Tag when it holds a Slider, otherwise from the nearest
/// Slider above the sender, otherwise from the nearest Slider above the original source.
/// </summary>
private System.Windows.Controls.Slider ResolveD7SliderFromSharedThumbEvent(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        System.Windows.FrameworkElement fe = sender as System.Windows.FrameworkElement;
        System.Windows.Controls.Slider fromTag = fe != null ? fe.Tag as System.Windows.Controls.Slider : null;
        if (fromTag != null) return fromTag;

        System.Windows.Controls.Slider fromVisualTree = FindD7SliderForTemplateSource(sender as System.Windows.DependencyObject);
        if (fromVisualTree == null && e != null) {
            fromVisualTree = FindD7SliderForTemplateSource(e.OriginalSource as System.Windows.DependencyObject);
        }
        return fromVisualTree;
    } catch {
        return null;
    }
}

/// <summary>
/// Shared reset step: stops the repeat, resets the matching group and clears both click trackers.
/// Any other slider only has the trackers cleared.
/// </summary>
private void ResetD7SliderFromSharedThumb(System.Windows.Controls.Slider slider) {
    try {
        if (slider == null) return;
        StopD7PanelSliderRepeat();
        if (ReferenceEquals(slider, RigD6PrototypeSlider)) {
            ResetD6PrototypeGroupToStoredValue(_rigD6ActiveGroup);
        } else if (ReferenceEquals(slider, RigD6PrototypeSlider2) && !string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup)) {
            ResetD6PrototypeGroupToStoredValue(_rigD6ActiveSecondaryGroup);
        }
        ClearD7PanelSliderQuickDoubleClickState();
        ClearD7SharedThumbDoubleClickState();
    } catch {
    }
}

/// <summary>
/// Returns the nearest Slider at or above the source by the same parent route as
/// GetD7InputRouteParent, or null if there is none.
/// </summary>
private System.Windows.Controls.Slider FindD7SliderForTemplateSource(System.Windows.DependencyObject source) {
    try {
        while (source != null) {
            System.Windows.Controls.Slider slider = source as System.Windows.Controls.Slider;
            if (slider != null) return slider;

            source = GetD7InputRouteParent(source);
        }
    } catch {
    }
    return null;
}

/// <summary>
/// Like the panel tracker but with no position check and a 550 ms window. It records the click even
/// when the timestamp repeats, and a repeated timestamp simply makes the result false.
/// </summary>
private bool IsD7SharedThumbQuickDoubleClick(System.Windows.Controls.Slider slider, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        if (slider == null || e == null || e.ChangedButton != System.Windows.Input.MouseButton.Left) return false;
        if (e.ClickCount >= 2) return true;

        // Fallback when ClickCount is not reported: two fresh clicks on the same slider
        // within the double-click window.
        DateTime now = DateTime.UtcNow;
        double milliseconds = (now - _rigD7ThumbLastClickUtc).TotalMilliseconds;
        bool sameSlider = object.ReferenceEquals(slider, _rigD7ThumbLastClickSlider);
        bool freshEvent = e.Timestamp != _rigD7ThumbLastClickTimestamp;

        _rigD7ThumbLastClickSlider = slider;
        _rigD7ThumbLastClickUtc = now;
        _rigD7ThumbLastClickTimestamp = e.Timestamp;
        return freshEvent && sameSlider && milliseconds >= 0 && milliseconds <= 550;
    } catch {
        return false;
    }
}

/// <summary>
/// Resets the shared-thumb tracker so the next thumb click starts a fresh pair.
/// </summary>
private void ClearD7SharedThumbDoubleClickState() {
    _rigD7ThumbLastClickSlider = null;
    _rigD7ThumbLastClickUtc = DateTime.MinValue;
    _rigD7ThumbLastClickTimestamp = -1;
}

/// <summary>
/// True when either the sender or the original source lies in or under a Thumb.
/// </summary>
private static bool IsD7SliderThumbEventSource(object sender, System.Windows.Input.MouseButtonEventArgs e) {
    try {
        return IsSourceInsideSliderThumb(sender as System.Windows.DependencyObject)
            || (e != null && IsSourceInsideSliderThumb(e.OriginalSource as System.Windows.DependencyObject));
    } catch {
        return false;
    }
}

/// <summary>
/// Walks up with the same fallback order as GetD7InputRouteParent and returns true at the first
/// Thumb of any kind.
/// </summary>
private static bool IsSourceInsideSliderThumb(System.Windows.DependencyObject source) {
    try {
        while (source != null) {
            if (source is System.Windows.Controls.Primitives.Thumb) return true;

            System.Windows.DependencyObject parent = null;
            try {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(source);
            } catch {
                parent = null;
            }

            if (parent == null) {
                System.Windows.FrameworkElement element = source as System.Windows.FrameworkElement;
                if (element != null) parent = element.Parent ?? element.TemplatedParent;
            }

            if (parent == null) {
                System.Windows.FrameworkContentElement contentElement = source as System.Windows.FrameworkContentElement;
                if (contentElement != null) parent = contentElement.Parent;
            }

            source = parent;
        }
    } catch {
    }
    return false;
}

/// <summary>
/// Walks only the visual tree and returns true at the first Button whose Tag string passes
/// IsD6PrototypeTag; an element with no visual parent ends the walk.
/// </summary>
private static bool IsSourceInsideD6PrototypeHandle(System.Windows.DependencyObject source) {
    try {
        while (source != null) {
            System.Windows.Controls.Button buttonSource = source as System.Windows.Controls.Button;
            if (buttonSource != null && IsD6PrototypeTag(buttonSource.Tag as string)) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
    } catch {
    }
    return false;
}


private bool IsSourceInsideRigTestPulseButton(System.Windows.DependencyObject source) {
    try {
        return FindRigTestPulseButtonFromSource(source) != null;
    } catch {
    }
    return false;
}

/// <summary>
/// Returns the nearest Button at or above the source whose Tag and tooltip pass the test-pulse
/// candidate check, using the logical parent when there is no visual parent.
/// </summary>
private System.Windows.Controls.Button FindRigTestPulseButtonFromSource(System.Windows.DependencyObject source) {
    try {
        while (source != null) {
            System.Windows.Controls.Button button = source as System.Windows.Controls.Button;
            if (button != null && IsRigTestPulseCandidateKey(button.Tag as string, GetButtonToolTipText(button))) {
                return button;
            }

            DependencyObject parent = VisualTreeHelper.GetParent(source);
            if (parent == null) parent = LogicalTreeHelper.GetParent(source);
            source = parent;
        }
    } catch {
    }
    return null;
}

/// <summary>
/// Hands the right-click to the adapter with callbacks: an FOV-view check, lookup by source, lookup
/// by point (skipped while the tuning overlay is shown), zone resolution, pulse staging, hint text
/// and a hint lock setter. Returns whether the adapter consumed the click.
/// </summary>
private bool TryShowRigSetupZoneRightClickHint(System.Windows.Input.MouseButtonEventArgs e) {
    try {
        bool consumed;
        string missReason;
        EvlerenPluginVisibleSurfaceConsumptionAdapter.TryShowVisibleOverviewRightClickTestPulseHint(
            e,
            RigOverviewCanvas,
            () => _rigFovViewVisible || string.Equals(_rigTuningState, "Fov", StringComparison.OrdinalIgnoreCase),
            FindRigTestPulseButtonFromSource,
            point => IsRigTuningOverlayVisible() ? null : FindRigTestPulseButtonAtPoint(RigOverviewCanvas, point),
            // The shared overview's pads stage their own pulse through RigZoneRightClicked.
            button => !IsSourceInsideSharedVisibleOverview(button) && IsRigTestPulseCandidateKey(button.Tag as string, GetButtonToolTipText(button)),
            TryResolveRigSetupZone,
            zone => CaptureLastRigSetupZoneTarget(zone),
            StageRigTestPulseRequest,
            BuildRigTestPulseQueuedText,
            value => { _rigFloatingNavHintTargetLockedUntilUtc = value; },
            (args, text) => ShowRigFloatingNavHint(args, text, false),
            out consumed,
            out missReason);

        if (consumed) {
            DependencyObject originalSource = e == null ? null : e.OriginalSource as DependencyObject;
            // The source lookup may miss when the click lands on a child outside a button's
            // ancestry, so a hit test at the pointer position on the overview canvas is used as a
            // fallback.
            Button suppressButton = FindRigTestPulseButtonFromSource(originalSource);
            if (suppressButton == null && e != null && RigOverviewCanvas != null) {
                suppressButton = FindRigTestPulseButtonAtPoint(RigOverviewCanvas, e.GetPosition(RigOverviewCanvas));
            }

            // Hover on the zone that just received the pulse is suppressed until the pointer
            // leaves it, and the floating hint is cleared at once.
            SuppressPluginRigHoverUntilLeave(suppressButton);
            ClearRigFloatingNavHintImmediate();
        }

        return consumed;
    } catch {
        return false;
    }
}

/// <summary>
/// Depth-first search that visits children from last to first, so elements drawn on top are tried
/// first. It checks children before the element itself, so the deepest visible matching button that
/// contains the point wins.
/// </summary>
private System.Windows.Controls.Button FindRigTestPulseButtonAtPoint(DependencyObject parent, Point p) {
    try {
        if (parent == null) return null;
        for (int i = VisualTreeHelper.GetChildrenCount(parent) - 1; i >= 0; i--) {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            Button found = FindRigTestPulseButtonAtPoint(child, p);
            if (found != null) return found;
        }

        Button button = parent as Button;
        if (button != null
            && IsElementEffectivelyVisible(button)
            && IsRigTestPulseCandidateKey(button.Tag as string, GetButtonToolTipText(button))
            && IsPointInsideElementOnRigCanvas(button, p)) {
            return button;
        }
    } catch {
    }
    return null;
}

/// <summary>
/// The suppression key is the normalized zone id when the button resolves to a zone; otherwise it
/// is the trimmed Tag, then the Name, then an empty string.
/// </summary>
private string GetRigPluginHoverSuppressionKey(System.Windows.Controls.Button button) {
    try {
        if (button == null) return string.Empty;

        // The resolved setup zone id is the preferred suppression key.
        EVLEREN.Core.Setup.RigSetupZoneDescriptor zone;
        if (TryResolveRigSetupZone(button, out zone)
            && zone != null
            && !string.IsNullOrWhiteSpace(zone.ZoneId)) {
            return RigSetupMappingCsv.NormalizeZoneId(zone.ZoneId);
        }

        string key = button.Tag as string;
        if (!string.IsNullOrWhiteSpace(key)) return key.Trim();
        return button.Name ?? string.Empty;
    } catch {
        return string.Empty;
    }
}

/// <summary>
/// An empty key turns suppression off rather than suppressing with a blank id.
/// </summary>
private void SuppressPluginRigHoverUntilLeave(System.Windows.Controls.Button button) {
    try {
        string key = GetRigPluginHoverSuppressionKey(button);
        if (string.IsNullOrWhiteSpace(key)) {
            _rigPluginHoverSuppressionActive = false;
            _rigPluginHoverSuppressedZoneId = string.Empty;
            return;
        }

        // Set before a later mouse enter/move can re-enter the plugin hover path on the same zone.
        _rigPluginHoverSuppressionActive = true;
        _rigPluginHoverSuppressedZoneId = key;
    } catch {
        _rigPluginHoverSuppressionActive = false;
        _rigPluginHoverSuppressedZoneId = string.Empty;
    }
}

/// <summary>
/// Besides answering, this clears suppression as a side effect when asked about a button with a
/// different key; keys compare without regard to case.
/// </summary>
private bool IsPluginRigHoverSuppressed(System.Windows.Controls.Button button) {
    try {
        if (!_rigPluginHoverSuppressionActive) return false;

        string key = GetRigPluginHoverSuppressionKey(button);
        if (string.IsNullOrWhiteSpace(key)) return false;

        // Hover is allowed again only on a different zone. The suppressed zone
        // stays suppressed until the pointer leaves it.
        if (string.Equals(_rigPluginHoverSuppressedZoneId, key, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        _rigPluginHoverSuppressionActive = false;
        _rigPluginHoverSuppressedZoneId = string.Empty;
        return false;
    } catch {
        return false;
    }
}

/// <summary>
/// Clears suppression when the point is over no pulse button, or over one whose key differs from
/// the suppressed zone.
/// </summary>
private void ClearPluginRigHoverSuppressionIfPointerLeftSuppressedZone(System.Windows.Point p) {
    try {
        if (!_rigPluginHoverSuppressionActive) return;

        Button button = FindRigTestPulseButtonAtPoint(RigOverviewCanvas, p);
        if (button == null) {
            _rigPluginHoverSuppressionActive = false;
            _rigPluginHoverSuppressedZoneId = string.Empty;
            return;
        }

        if (!IsPluginRigHoverSuppressed(button)) {
            _rigPluginHoverSuppressionActive = false;
            _rigPluginHoverSuppressedZoneId = string.Empty;
        }
    } catch {
        _rigPluginHoverSuppressionActive = false;
        _rigPluginHoverSuppressedZoneId = string.Empty;
    }
}

/// <summary>
/// True while the current UTC time is before the lock time that the adapter's setter stored.
/// </summary>
private bool IsRigFloatingTargetHintLocked() {
    try {
        return DateTime.UtcNow < _rigFloatingNavHintTargetLockedUntilUtc;
    } catch {
        return false;
    }
}

/// <summary>
/// Resolves a button's zone from its Tag string and tooltip text; a null button yields false and a
/// null descriptor.
/// </summary>
private bool TryResolveRigSetupZone(System.Windows.Controls.Button button, out EVLEREN.Core.Setup.RigSetupZoneDescriptor descriptor) {
    descriptor = null;
    try {
        if (button == null) return false;
        return TryResolveRigSetupZone(button.Tag as string, GetButtonToolTipText(button), out descriptor);
    } catch {
        descriptor = null;
        return false;
    }
}

/// <summary>
/// Zone lookups and target text come straight from the visible-surface adapter.
/// </summary>
private bool TryResolveRigSetupZone(string key, string label, out EVLEREN.Core.Setup.RigSetupZoneDescriptor descriptor) {
    return EvlerenPluginVisibleSurfaceConsumptionAdapter.TryResolveVisibleSetupZone(key, label, out descriptor);
}

private string ResolveRigSetupZoneId(string key, string label) {
    return EvlerenPluginVisibleSurfaceConsumptionAdapter.ResolveVisibleSetupZoneId(key, label);
}

private string BuildRigSetupZoneTargetText(EVLEREN.Core.Setup.RigSetupZoneDescriptor descriptor) {
    return EvlerenPluginVisibleSurfaceConsumptionAdapter.BuildVisibleSetupZoneTargetText(descriptor);
}

}
}
