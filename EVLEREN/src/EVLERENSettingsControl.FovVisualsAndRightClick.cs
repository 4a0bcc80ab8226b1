/*
 * Handles the rig screen's field-of-view view and its right-click and blank-space pointer
 * handling. Values typed into the FOV text boxes and toggles are read, clamped, and copied into
 * the plugin. The plugin then recomputes the FOV, and a side-view sketch of the screen, an
 * optional side monitor and two sight lines from the eye is redrawn on the canvas. Dragging the
 * eye marker changes the viewing distance directly. The remaining handlers work through a string
 * state field to close panels, step back from scoped or detail views to the overview, and show
 * floating hints as the pointer moves over empty rig space.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Copies every FOV input into the plugin, clamping each to its range. Unreadable text
        /// keeps the plugin's current value, clamped. Any exception is swallowed, so a partly
        /// filled form still syncs the fields before the failure.
        /// </summary>
        private void SyncRigFovInputsToPlugin()
        {
            try
            {
                var plugin = Plugin;
                if (plugin == null)
                    return;

                plugin.FovDistanceCm = ReadFovVisualDouble(RigFovDistanceCmTextBox, plugin.FovDistanceCm, 60.0, 300.0);
                plugin.FovDiagonalInches = ReadFovVisualDouble(RigFovDiagonalInchesTextBox, plugin.FovDiagonalInches, 10.0, 80.0);
                plugin.FovBezelGapMm = ReadFovVisualDouble(RigFovBezelGapMmTextBox, plugin.FovBezelGapMm, 0.0, 200.0);
                plugin.FovTripleAngleDeg = ReadFovVisualDouble(RigFovTripleAngleDegTextBox, plugin.FovTripleAngleDeg, 0.0, 85.0);
                // A triple diagonal of 0.01 or less counts as unset, so the main diagonal is used
                // as the fallback. For example, with no side diagonal stored and an empty box, a
                // 27 inch main screen yields 27.
                plugin.FovTripleDiagonalInches = ReadFovVisualDouble(RigFovTripleDiagonalInchesTextBox, plugin.FovTripleDiagonalInches > 0.01 ? plugin.FovTripleDiagonalInches : plugin.FovDiagonalInches, 10.0, 80.0);
                // The triple radius is read before the main radius below is updated, so its
                // fallback uses the plugin's previous main radius. The value is rounded to whole
                // millimetres because the plugin stores an int.
                plugin.FovTripleCurveRadiusMm = (int)Math.Round(ReadFovVisualDouble(RigFovTripleCurveRadiusMmTextBox, plugin.FovTripleCurveRadiusMm > 0 ? plugin.FovTripleCurveRadiusMm : plugin.FovCurveRadiusMm, 500.0, 3000.0));
                plugin.FovCurveRadiusMm = (int)Math.Round(ReadFovVisualDouble(RigFovCurveRadiusMmTextBox, plugin.FovCurveRadiusMm, 500.0, 3000.0));

                if (RigFovAspectPresetComboBox != null && RigFovAspectPresetComboBox.SelectedValue != null)
                    plugin.FovAspectPreset = RigFovAspectPresetComboBox.SelectedValue.ToString();

                // The toggles expose a numeric Value, and 0.5 or more is treated as on. A missing
                // toggle leaves the plugin flag unchanged.
                if (FovTriplesToggle != null)
                    plugin.FovIsTriples = FovTriplesToggle.Value >= 0.5;

                if (FovCurvedToggle != null)
                    plugin.FovIsCurved = FovCurvedToggle.Value >= 0.5;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Coalesces redraw requests: while one update is pending, further calls return at once, so
        /// a burst of keystrokes yields a single sync, compute and redraw.
        /// </summary>
        private void BeginInvokeRigFovVisualUpdate()
        {
            try
            {
                if (_rigFovVisualUpdateQueued)
                    return;

                _rigFovVisualUpdateQueued = true;

                // Background priority runs the update after pending input and rendering work, so
                // the text boxes already hold the latest typed value when it is read.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // The flag is cleared before the work starts, so an input change made
                        // during this callback can queue a fresh update instead of being dropped.
                        _rigFovVisualUpdateQueued = false;

                        // Order matters: inputs must reach the plugin before ComputeFov, and the
                        // visuals are drawn after the computation so any stored screen size in
                        // millimetres is current.
                        SyncRigFovInputsToPlugin();

                        var plugin = Plugin;
                        if (plugin != null)
                            plugin.ComputeFov();

                        UpdateRigFovVisuals();
                        plugin?.NotifySettingsUiChanged();
                    }
                    catch
                    {
                        // Clearing the flag on failure keeps later requests from being ignored
                        // forever.
                        _rigFovVisualUpdateQueued = false;
                    }
                }), DispatcherPriority.Background);
            }
            catch
            {
                _rigFovVisualUpdateQueued = false;
            }
        }

        /// <summary>
        /// Returns the pointer X relative to the overview canvas, or to this control when the
        /// canvas is missing. Only horizontal motion drives the distance drag. Returns 0 on
        /// failure.
        /// </summary>
        private double GetRigFovPointerX(MouseEventArgs e)
        {
            try
            {
                IInputElement referenceElement = RigOverviewCanvas;
                if (referenceElement == null)
                    referenceElement = this;

                Point point = e.GetPosition(referenceElement);
                return point.X;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Starts an eye drag only while the FOV view is shown. The inputs are synced first so the
        /// starting distance matches what the text box shows.
        /// </summary>
        private void RigFovEyeMarker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_rigFovViewVisible)
                    return;

                HideRigFloatingNavHint();

                SyncRigFovInputsToPlugin();

                _rigFovEyeDragActive = true;
                _rigFovEyeDragStartX = GetRigFovPointerX(e);
                // Without a plugin the drag starts from 70 cm. The start values are kept so each
                // move computes from the drag origin rather than accumulating small steps.
                _rigFovEyeDragStartDistanceCm = Plugin != null ? ClampDouble(Plugin.FovDistanceCm, 60.0, 300.0) : 70.0;

                // Capturing the mouse keeps move and up events arriving at the marker even when
                // the pointer leaves its 16 pixel circle.
                if (RigFovEyeMarker != null)
                    RigFovEyeMarker.CaptureMouse();

                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moving the pointer right increases the distance. From 90 cm, a 40 pixel move gives 90 +
        /// 20 = 110 cm. A 100 pixel move left gives 40, which clamps to 60.
        /// </summary>
        private void RigFovEyeMarker_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                HideRigFloatingNavHint();

                if (!_rigFovEyeDragActive)
                    return;

                // Ignores moves once the button is no longer held, in case the release was not
                // seen as an up event.
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                    return;

                double pointerX = GetRigFovPointerX(e);
                double deltaPixels = pointerX - _rigFovEyeDragStartX;

                // 0.5 cm per pixel.
                double newDistanceCm = _rigFovEyeDragStartDistanceCm + (deltaPixels * 0.5);
                newDistanceCm = ClampDouble(newDistanceCm, 60.0, 300.0);

                SetRigFovDistanceFromDrag(newDistanceCm);

                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends the drag, releases capture and runs a full sync. The box holds the whole-centimetre
        /// text written during the drag, so the plugin ends with that rounded distance.
        /// </summary>
        private void RigFovEyeMarker_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_rigFovEyeDragActive)
                    return;

                _rigFovEyeDragActive = false;

                if (RigFovEyeMarker != null && RigFovEyeMarker.IsMouseCaptured)
                    RigFovEyeMarker.ReleaseMouseCapture();

                SyncRigFovInputsToPlugin();

                var plugin = Plugin;
                if (plugin != null)
                    plugin.ComputeFov();

                UpdateRigFovVisuals();
                plugin?.NotifySettingsUiChanged();

                e.Handled = true;
            }
            catch
            {
                // On failure the drag state is still reset and the capture released, so the marker
                // does not stay stuck in drag mode.
                _rigFovEyeDragActive = false;

                try
                {
                    if (RigFovEyeMarker != null && RigFovEyeMarker.IsMouseCaptured)
                        RigFovEyeMarker.ReleaseMouseCapture();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Applies a dragged distance. The plugin gets the unrounded value, but the text box shows
        /// it rounded with format "0" in the current culture, for example 110.4 shown as "110". It
        /// then recomputes and redraws immediately rather than through the queued update.
        /// </summary>
        private void SetRigFovDistanceFromDrag(double distanceCm)
        {
            try
            {
                distanceCm = ClampDouble(distanceCm, 60.0, 300.0);

                if (Plugin != null)
                    Plugin.FovDistanceCm = distanceCm;

                if (RigFovDistanceCmTextBox != null)
                    RigFovDistanceCmTextBox.Text = distanceCm.ToString("0", CultureInfo.CurrentCulture);

                var plugin = Plugin;
                if (plugin != null)
                    plugin.ComputeFov();

                UpdateRigFovVisuals();
                plugin?.NotifySettingsUiChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Redraws the side-view sketch: screen, screen face, eye marker, optional side monitor and
        /// the two sight lines. Text box and toggle values are preferred over plugin values so the
        /// drawing follows unsaved edits. It returns early without a plugin or without the screen
        /// shape and both lines.
        /// </summary>
        private void UpdateRigFovVisuals()
        {
            try
            {
                var plugin = Plugin;
                if (plugin == null || RigFovScreenShape == null || RigFovViewLineUpper == null || RigFovViewLineLower == null)
                    return;

                double distanceCm = ReadFovVisualDouble(RigFovDistanceCmTextBox, plugin.FovDistanceCm, 60.0, 300.0);
                double diagonalInches = ReadFovVisualDouble(RigFovDiagonalInchesTextBox, plugin.FovDiagonalInches, 10.0, 80.0);
                string aspectPreset = RigFovAspectPresetComboBox != null && RigFovAspectPresetComboBox.SelectedValue != null
                    ? RigFovAspectPresetComboBox.SelectedValue.ToString()
                    : plugin.FovAspectPreset;

                var ratio = ParseFovAspectPresetForVisual(aspectPreset);
                double fovWide = ratio.Item1;
                double fovTall = ratio.Item2;

                double fovRatio = Math.Max(0.2, fovWide / Math.Max(0.2, fovTall));
                // Physical height from diagonal and aspect: h = d × 25.4 / sqrt(r² + 1). For a 27
                // inch 16:9 screen, r ≈ 1.778, so h ≈ 685.8 / 2.040 ≈ 336 mm and the width is ≈
                // 598 mm.
                double physicalHeightMm = Math.Max(1.0, diagonalInches) * 25.4 / Math.Sqrt((fovRatio * fovRatio) + 1.0);
                double physicalWidthMm = fovRatio * physicalHeightMm;

                // When the plugin already holds a physical size above 1 mm in both axes, it
                // replaces the size derived from the diagonal.
                if (plugin.FovScreenWidthMm > 1.0 && plugin.FovScreenHeightMm > 1.0)
                {
                    physicalWidthMm = plugin.FovScreenWidthMm;
                    physicalHeightMm = plugin.FovScreenHeightMm;
                }

                const double defaultEyeX = 1120.0;
                const double defaultEyeY = 190.0;
                double eyeX = defaultEyeX;
                double eyeY = defaultEyeY;

                // The eye sits at the centre of the camera button once that button has a canvas
                // position and a size above 1 pixel. Otherwise the fixed default point 1120, 190
                // is used.
                if (RigFovCameraButton != null)
                {
                    double faceLeft = Canvas.GetLeft(RigFovCameraButton);
                    double faceTop = Canvas.GetTop(RigFovCameraButton);
                    double faceWidth = RigFovCameraButton.ActualWidth > 1.0 ? RigFovCameraButton.ActualWidth : RigFovCameraButton.Width;
                    double faceHeight = RigFovCameraButton.ActualHeight > 1.0 ? RigFovCameraButton.ActualHeight : RigFovCameraButton.Height;

                    if (!double.IsNaN(faceLeft) && !double.IsNaN(faceTop) && faceWidth > 1.0 && faceHeight > 1.0)
                    {
                        eyeX = faceLeft + (faceWidth * 0.50);
                        eyeY = faceTop + (faceHeight * 0.50);
                    }
                }

                // Despite its name, this holds physical width divided by height, which is about
                // 1.78 for 16:9. It only feeds the drawn screen thickness below.
                double mmPerPixel = physicalWidthMm / Math.Max(1.0, physicalHeightMm);
                double distanceClamped = ClampDouble(distanceCm, 60.0, 300.0);

                bool isTriples = FovTriplesToggle != null ? FovTriplesToggle.Value >= 0.5 : plugin.FovIsTriples;
                bool isCurved = FovCurvedToggle != null ? FovCurvedToggle.Value >= 0.5 : plugin.FovIsCurved;

                var tripleVisibility = isTriples ? Visibility.Visible : Visibility.Collapsed;
                // The second radius input only matters when triples and curved are both on, so it
                // is hidden unless both hold.
                var tripleCurveVisibility = isTriples && isCurved ? Visibility.Visible : Visibility.Collapsed;

                if (RigFovTripleDiagonalSecondLabel != null) RigFovTripleDiagonalSecondLabel.Visibility = tripleVisibility;
                if (RigFovTripleDiagonalInchesTextBox != null) RigFovTripleDiagonalInchesTextBox.Visibility = tripleVisibility;
                if (RigFovTripleRadiusSecondLabel != null) RigFovTripleRadiusSecondLabel.Visibility = tripleCurveVisibility;
                if (RigFovTripleCurveRadiusMmTextBox != null) RigFovTripleCurveRadiusMmTextBox.Visibility = tripleCurveVisibility;

                if (RigFovCurvedPanel != null) Canvas.SetTop(RigFovCurvedPanel, 264);
                if (RigFovOutputCard != null) Canvas.SetTop(RigFovOutputCard, 386);
                if (RigFovMapButtonsPanel != null) Canvas.SetTop(RigFovMapButtonsPanel, 520);
                // The drawn thickness grows 7 pixels per unit of width-to-height ratio above 1.6,
                // within 24 to 38 pixels. For 16:9: 24 + 0.178 × 7 ≈ 25.2. Curved screens add 18,
                // within 38 to 58, giving ≈ 43.2.
                double singleScreenWidth = ClampDouble(24.0 + ((mmPerPixel - 1.6) * 7.0), 24.0, 38.0);
                if (isCurved)
                    singleScreenWidth = ClampDouble(singleScreenWidth + 18.0, 38.0, 58.0);

                // For 336 mm: 336 × 0.36 + 50 ≈ 171, raised to the 180 pixel minimum.
                double singleScreenHeight = ClampDouble((physicalHeightMm * 0.36) + 50.0, 180.0, 270.0);

                // Maps distance to the screen's centre X along two linear segments. 60 cm gives
                // 767, 105 cm gives 615, 150 cm gives 463 and 300 cm gives 202, so a farther eye
                // places the screen farther left.
                double minScreenX;
                if (distanceClamped <= 150.0)
                {
                    double t = (distanceClamped - 60.0) / 90.0;
                    minScreenX = 767.0 + ((463.0 - 767.0) * t);
                }
                else
                {
                    double t = (distanceClamped - 150.0) / 150.0;
                    minScreenX = 463.0 + ((202.0 - 463.0) * t);
                }

                // Keeps the screen at least 325 pixels left of the eye and never right of 795.
                // With the default eye at 1120 both limits equal 795.
                double maxScreenX = Math.Min(795.0, eyeX - 325.0);
                double screenX = ClampDouble(minScreenX, 190.0, maxScreenX) - (singleScreenWidth * 0.5);
                double singleScreenRight = screenX + singleScreenWidth;
                // Places the screen so its top is 70 percent of its height plus 18 pixels above
                // the eye, kept between 16 and 288 minus the height. With the eye at Y 190 and a
                // height of 180: 190 − 126 − 18 = 46.
                double screenY = ClampDouble(eyeY - (singleScreenHeight * 0.70) - 18.0, 16.0, Math.Max(16.0, 288.0 - singleScreenHeight));

                Canvas.SetLeft(RigFovScreenShape, screenX);
                Canvas.SetTop(RigFovScreenShape, screenY);
                RigFovScreenShape.Width = singleScreenWidth;
                RigFovScreenShape.Height = singleScreenHeight;

                if (RigFovScreenFace != null)
                {
                    Canvas.SetLeft(RigFovScreenFace, screenX);
                    Canvas.SetTop(RigFovScreenFace, screenY);
                    // The face strip is 45 percent of the thickness, held between 8 and 12 pixels.
                    RigFovScreenFace.Width = Math.Min(12.0, Math.Max(8.0, singleScreenWidth * 0.45));
                    RigFovScreenFace.Height = singleScreenHeight;
                }

                if (RigFovEyeMarker != null)
                {
                    Canvas.SetLeft(RigFovEyeMarker, eyeX - 8.0);
                    Canvas.SetTop(RigFovEyeMarker, eyeY - 8.0);
                    RigFovEyeMarker.Width = 16.0;
                    RigFovEyeMarker.Height = 16.0;
                }

                // The side monitor diagonal comes from the plugin, not the text box, and falls
                // back to the main diagonal here when 0.01 or less.
                double tripleDiagonal = plugin.FovTripleDiagonalInches > 0.01 ? plugin.FovTripleDiagonalInches : diagonalInches;
                UpdateRigFovTripleVisuals(isTriples, screenX, screenY, singleScreenRight, singleScreenHeight, physicalHeightMm, eyeX, eyeY, tripleDiagonal, aspectPreset);

                double screenTop = screenY;
                double screenRight = singleScreenRight;
                double screenBottom = screenY + singleScreenHeight;

                // Extend the view lines from the eye past the screen edges,
                // capped at the input area.
                var fovUpperTarget = ExtendPointBeyondWithInputCap(screenRight, screenTop, eyeX, eyeY, 450.0, 520.0);
                // Both lines run from the eye through the screen's right-hand top and bottom
                // corners and continue 450 pixels farther, cut off at X 520 when they would pass
                // it.
                var fovLowerTarget = ExtendPointBeyondWithInputCap(screenRight, screenBottom, eyeX, eyeY, 450.0, 520.0);

                RigFovViewLineUpper.X1 = eyeX;
                RigFovViewLineUpper.Y1 = eyeY;
                RigFovViewLineUpper.X2 = fovUpperTarget.X;
                RigFovViewLineUpper.Y2 = fovUpperTarget.Y;

                RigFovViewLineLower.X1 = eyeX;
                RigFovViewLineLower.Y1 = eyeY;
                RigFovViewLineLower.X2 = fovLowerTarget.X;
                RigFovViewLineLower.Y2 = fovLowerTarget.Y;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the target point moved a given number of pixels farther along the ray from the
        /// origin through it. When target and origin are within 0.01 pixels, no direction exists
        /// and the target is returned unchanged.
        /// </summary>
        private Point ExtendPointBeyond(double targetX, double targetY, double originX, double originY, double pixels)
        {
            try
            {
                double dx = targetX - originX;
                double dy = targetY - originY;
                double len = Math.Sqrt((dx * dx) + (dy * dy));

                if (len <= 0.01)
                    return new Point(targetX, targetY);

                return new Point(
                    targetX + ((dx / len) * pixels),
                    targetY + ((dy / len) * pixels));
            }
            catch
            {
                return new Point(targetX, targetY);
            }
        }

        /// <summary>
        /// Cuts the extended line at the vertical line X = capX, only when the target lies right of
        /// the cap and the extension crosses it. For example, eye 1120, 190 and corner 640, 46
        /// extend to about 209, −83. With t = (520 − 1120) / (209 − 1120) ≈ 0.659, the end becomes
        /// about 520, 10.
        /// </summary>
        private Point ExtendPointBeyondWithInputCap(double targetX, double targetY, double originX, double originY, double pixels, double capX)
        {
            try
            {
                // When the extended point crosses the X limit, cut it off
                // at that limit along the same line.
                var extended = ExtendPointBeyond(targetX, targetY, originX, originY, pixels);

                if (targetX > capX && extended.X < capX)
                {
                    double dx = extended.X - originX;
                    // A nearly vertical segment has no usable crossing, so the uncapped point is
                    // kept.
                    if (Math.Abs(dx) <= 0.01)
                        return extended;

                    double t = (capX - originX) / dx;
                    double cappedY = originY + ((extended.Y - originY) * t);
                    return new Point(capX, cappedY);
                }

                return extended;
            }
            catch
            {
                return ExtendPointBeyond(targetX, targetY, originX, originY, pixels);
            }
        }

        /// <summary>
        /// Draws the side monitor to the right of the main screen, or hides all its parts. Its
        /// height scales with its physical height relative to the main screen's. The diagonal arrow
        /// and label describe its size.
        /// </summary>
        private void UpdateRigFovTripleVisuals(bool visible, double screenLeft, double screenTop, double screenRight, double screenHeight, double mainScreenHeightMm, double eyeX, double eyeY, double diagonalInches, string aspectPreset)
        {
            try
            {
                var visibility = visible ? Visibility.Visible : Visibility.Collapsed;

                if (RigFovTripleScreenShape != null) RigFovTripleScreenShape.Visibility = visibility;
                if (RigFovTripleDiagonalLine != null) RigFovTripleDiagonalLine.Visibility = visibility;
                if (RigFovTripleArrowStart != null) RigFovTripleArrowStart.Visibility = visibility;
                if (RigFovTripleArrowEnd != null) RigFovTripleArrowEnd.Visibility = visibility;
                if (RigFovTripleLabel != null) RigFovTripleLabel.Visibility = visibility;

                if (!visible)
                    return;

                // The side monitor reuses the main aspect preset, so a different diagonal changes
                // its size but not its shape.
                var ratio = ParseFovAspectPresetForVisual(aspectPreset);
                double tripleWide = ratio.Item1;
                double tripleTall = ratio.Item2;
                double tripleRatio = Math.Max(0.2, tripleWide / Math.Max(0.2, tripleTall));
                double tripleHeightMm = Math.Max(1.0, diagonalInches) * 25.4 / Math.Sqrt((tripleRatio * tripleRatio) + 1.0);
                double tripleWidthMm = tripleRatio * tripleHeightMm;
                double tripleAspect = Math.Max(0.2, tripleWidthMm / Math.Max(1.0, tripleHeightMm));

                // Fixed visual gap between the main screen and the side monitor.
                double tripleGapPx = 8.0;

                double tripleLeft = screenRight + tripleGapPx;

                // Normalize the side monitor diagonal against the main screen diagonal.
                // This keeps the drawn side screen proportional to the real physical mm sizes.
                double tripleScale = ClampDouble(tripleHeightMm / Math.Max(1.0, mainScreenHeightMm), 0.45, 1.85);
                // With equal diagonals the scale is 1 and the side monitor matches the main
                // height. A 32 inch side monitor next to a 27 inch main one gives 32 / 27 ≈ 1.19,
                // still inside 0.45 to 1.85. The pixel height is then kept within 100 to 360.
                double tripleHeight = ClampDouble(screenHeight * tripleScale, 100.0, 360.0);

                // Center the side monitor vertically on the main screen.
                double tripleTop = screenTop + ((screenHeight - tripleHeight) * 0.5);

                // Width follows the aspect, at least 80 pixels. A 180 pixel tall 16:9 monitor is
                // drawn 320 wide.
                double tripleWidth = Math.Max(80.0, tripleHeight * tripleAspect);

                if (RigFovTripleScreenShape != null)
                {
                    Canvas.SetLeft(RigFovTripleScreenShape, tripleLeft);
                    Canvas.SetTop(RigFovTripleScreenShape, tripleTop);
                    RigFovTripleScreenShape.Width = tripleWidth;
                    RigFovTripleScreenShape.Height = tripleHeight;
                }

                if (RigFovTripleDiagonalLine != null)
                {
                    RigFovTripleDiagonalLine.X1 = tripleLeft;
                    RigFovTripleDiagonalLine.Y1 = tripleTop + tripleHeight;
                    RigFovTripleDiagonalLine.X2 = tripleLeft + tripleWidth;
                    RigFovTripleDiagonalLine.Y2 = tripleTop;
                }

                // Arrow heads sit at both ends of the bottom-left to top-right diagonal, each
                // pointing away from the opposite end.
                UpdateRigFovTripleArrowHead(RigFovTripleArrowStart, tripleLeft, tripleTop + tripleHeight, tripleLeft + tripleWidth, tripleTop, true);
                UpdateRigFovTripleArrowHead(RigFovTripleArrowEnd, tripleLeft + tripleWidth, tripleTop, tripleLeft, tripleTop + tripleHeight, true);

                if (RigFovTripleLabel != null)
                {
                    // The label reads, for example, 32" | 21:9, with the diagonal rounded to whole
                    // inches. A blank preset shows "ratio". It is offset by fixed amounts around
                    // the monitor's centre.
                    RigFovTripleLabel.Text = string.Format(CultureInfo.InvariantCulture, "{0:0}\" | {1}", diagonalInches, string.IsNullOrWhiteSpace(aspectPreset) ? "ratio" : aspectPreset);
                    Canvas.SetLeft(RigFovTripleLabel, tripleLeft + (tripleWidth * 0.5) - 46.0);
                    Canvas.SetTop(RigFovTripleLabel, tripleTop + (tripleHeight * 0.5) - 10.0);
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a triangle whose tip is at the given point and whose base lies 9 pixels back
        /// along the line, spread 4 pixels to each side on the perpendicular. Coincident points
        /// leave the old shape in place.
        /// </summary>
        private void UpdateRigFovTripleArrowHead(Polygon arrow, double tipX, double tipY, double otherX, double otherY, bool visible)
        {
            try
            {
                if (arrow == null) return;
                arrow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (!visible) return;

                double dx = tipX - otherX;
                double dy = tipY - otherY;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 0.01) return;

                dx /= len;
                dy /= len;

                double px = -dy;
                double py = dx;
                double size = 9.0;
                double width = 4.0;

                arrow.Points = new PointCollection
                {
                    new Point(tipX, tipY),
                    new Point(tipX - (dx * size) + (px * width), tipY - (dy * size) + (py * width)),
                    new Point(tipX - (dx * size) - (px * width), tipY - (dy * size) - (py * width))
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites the distance box in canonical whole-centimetre form and stores the parsed
        /// value. Text is only assigned when it differs, which avoids raising a change event for no
        /// change. Bad text falls back to the plugin's distance, or 90 cm without a plugin, clamped
        /// to 60 to 300.
        /// </summary>
        private void NormalizeRigFovDistanceTextBox()
        {
            try
            {
                if (RigFovDistanceCmTextBox == null)
                    return;

                double fallback = Plugin != null ? Plugin.FovDistanceCm : 90.0;
                double parsed = ReadFovVisualDouble(RigFovDistanceCmTextBox, fallback, 60.0, 300.0);

                if (Plugin != null)
                    Plugin.FovDistanceCm = parsed;

                string normalizedText = parsed.ToString("0", CultureInfo.CurrentCulture);
                if (!string.Equals(RigFovDistanceCmTextBox.Text, normalizedText, StringComparison.Ordinal))
                    RigFovDistanceCmTextBox.Text = normalizedText;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses a text box value, clamping it to the range. Text rejected by both cultures, or a
        /// missing box, falls back to the clamped fallback. An empty box with fallback 40 and
        /// minimum 60 returns 60.
        /// </summary>
        private double ReadFovVisualDouble(TextBox textBox, double fallback, double min, double max)
        {
            try
            {
                double parsed;

                // Prefer the current Windows culture because it handles both
                // "58,7" and "58.7" depending on the user's locale.
                if (textBox != null && double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                    return ClampDouble(parsed, min, max);

                // Also accept invariant dot input if the local TextBox is using a comma culture.
                if (textBox != null && double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    return ClampDouble(parsed, min, max);
            }
            catch
            {
            }

            return ClampDouble(fallback, min, max);
        }

        /// <summary>
        /// Parses a "wide:tall" preset with positive parts, so "21:9" becomes 21, 9. Null, blank,
        /// other separators, extra colons or non-positive parts give 16, 9.
        /// </summary>
        private static Tuple<double, double> ParseFovAspectPresetForVisual(string preset)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(preset))
                {
                    var parts = preset.Split(':');
                    double wide;
                    double tall;

                    // Ratio presets use the separator ':' and are parsed
                    // with the invariant culture.
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out wide) &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out tall) &&
                        wide > 0.0 && tall > 0.0)
                    {
                        return new Tuple<double, double>(wide, tall);
                    }
                }
            }
            catch
            {
            }

            return new Tuple<double, double>(16.0, 9.0);
        }

        /// <summary>
        /// The camera button, which also fixes the eye position, shows only on the plain overview:
        /// FOV view closed, tuning overlay hidden, state "Overview".
        /// </summary>
        private void UpdateRigFovCameraButtonVisibility()
        {
            try
            {
                if (RigFovCameraButton == null)
                    return;

                bool visible = !_rigFovViewVisible
                    && !IsRigTuningOverlayVisible()
                    && string.Equals(_rigTuningState, "Overview", StringComparison.OrdinalIgnoreCase);

                RigFovCameraButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }


        /// <summary>
        /// Uses the same overview-only rule as the camera button.
        /// </summary>
        private void UpdateRigAdditionalShakerZonesVisibility()
        {
            try
            {
                if (RigAdditionalShakerZones == null)
                    return;

                bool visible = !_rigFovViewVisible
                    && !IsRigTuningOverlayVisible()
                    && string.Equals(_rigTuningState, "Overview", StringComparison.OrdinalIgnoreCase);

                RigAdditionalShakerZones.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// NaN and both infinities return min, even positive infinity. Callers therefore always get
        /// a finite value inside the range when min ≤ max.
        /// </summary>
        private static double ClampDouble(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return min;

            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        private bool IsRigTuningOverlayVisible()
        {
            try
            {
                return RigTuningOverlay != null && RigTuningOverlay.Visibility == Visibility.Visible;
            }
            catch
            {
                return false;
            }
        }

        private bool IsD6SelectionPanelVisible()
        {
            try
            {
                return RigD6SelectionPanel != null && RigD6SelectionPanel.Visibility == Visibility.Visible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the overlay shows a state other than "Overview" or "Fov". On an exception
        /// it falls back to plain overlay visibility.
        /// </summary>
        private bool IsRigTuningOverlayVisibleForNavigationEntry()
        {
            try
            {
                if (!IsRigTuningOverlayVisible())
                    return false;

                // The overview and FOV states are not navigation entries.
                if (string.Equals(_rigTuningState, "Overview", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (string.Equals(_rigTuningState, "Fov", StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                return IsRigTuningOverlayVisible();
            }
        }

        /// <summary>
        /// The four-corner detail is the "Detail" state with "Overview" as its detail key, as set
        /// by the method below.
        /// </summary>
        private bool IsFullFourCornerDetailView()
        {
            try
            {
                return string.Equals(_rigTuningState, "Detail", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_currentRigDetailKey, "Overview", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both the last and the current detail keys become "Overview", so stepping back from a
        /// scoped view later returns to this four-corner detail. The chooser and hover info are
        /// hidden before the overlay is shown in detail mode.
        /// </summary>
        private void ShowFullFourCornerDetailView()
        {
            try
            {
                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();

                _rigTuningState = "Detail";
                _lastRigDetailKey = "Overview";
                _lastRigDetailLabel = "Full 4-corner detail";
                _currentRigDetailKey = "Overview";
                _currentRigDetailLabel = "Full 4-corner detail";

                UpdateRigSelection("Overview");
                ConfigureRigInspector("Overview");
                UpdateRigDetailMasks("Overview", string.Empty);
                ClearD6SelectionPanel();
                UpdateRigTuningNavigationHint();
                ShowRigTuningOverlay("detail");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Right-clicks anywhere on the active screen go to the shared right-click path. A left
        /// click while the overlay and the selection panel are both open closes the panel, unless
        /// it landed inside the panel or on the handle. It is then marked handled so elements
        /// underneath do not also react.
        /// </summary>
        private void RigActiveScreen_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e == null)
                    return;

                if (e.ChangedButton == MouseButton.Right)
                {
                    TryHandleRigRightClickOnce(e);
                    return;
                }

                if (e.ChangedButton == MouseButton.Left && IsRigTuningOverlayVisible() && IsD6SelectionPanelVisible())
                {
                    DependencyObject src = e.OriginalSource as DependencyObject;
                    if (IsSourceInsideElement(src, RigD6SelectionPanel))
                        return;

                    if (IsSourceInsideD6PrototypeHandle(src))
                        return;

                    HideRigOverviewSideChooser();
                    HideRigDetailHoverInfo();
                    ClearD6SelectionPanel();
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs in the preview phase, before child elements, so a click outside the open panel
        /// closes it first and is consumed.
        /// </summary>
        private void RigTuningDetailCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!IsD6SelectionPanelVisible())
                    return;

                DependencyObject src = e.OriginalSource as DependencyObject;

                // Do not close the open action panel when the click originates inside that panel.
                if (IsSourceInsideElement(src, RigD6SelectionPanel))
                    return;

                // Clicks on the D6 handle are left to the handle.
                if (IsSourceInsideD6PrototypeHandle(src))
                    return;

                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();
                ClearD6SelectionPanel();
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only a click on the bare canvas, not on any child element, hides the chooser and hover
        /// info.
        /// </summary>
        private void RigTuningDetailCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.OriginalSource != sender)
                    return;

                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires only when the canvas itself is hit. The preview handler below passes every
        /// right-click on the canvas to the same method.
        /// </summary>
        private void RigTuningDetailCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.OriginalSource != sender)
                    return;

                TryHandleRigRightClickOnce(e);
            }
            catch
            {
            }
        }

        private void RigTuningDetailCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                TryHandleRigRightClickOnce(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Performs one step of right-click "back", checked in priority order. The FOV view closes,
        /// else an open panel clears, else a scoped view returns to its last detail, else a detail
        /// view returns to the overview. Before leaving a detail or scoped view the current key and
        /// label are saved as the forward target. Returns true even when no step applied, and false
        /// only on an exception.
        /// </summary>
        private bool HandleRigRightClickBackOrClear()
        {
            try
            {
                // Hide the side chooser and hover info first.
                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();

                if (_rigFovViewVisible || string.Equals(_rigTuningState, "Fov", StringComparison.OrdinalIgnoreCase))
                {
                    HideRigFovView();
                    return true;
                }

                if (IsD6SelectionPanelVisible())
                {
                    ClearD6SelectionPanel();
                    return true;
                }

                if (string.Equals(_rigTuningState, "Scoped", StringComparison.OrdinalIgnoreCase))
                {
                    _rigForwardDetailKey = _currentRigDetailKey;
                    _rigForwardDetailLabel = _currentRigDetailLabel;
                    _rigTuningState = "Detail";

                    // A blank last key returns to "Overview", and a blank last label takes the
                    // key's text as its label.
                    string returnDetail = string.IsNullOrWhiteSpace(_lastRigDetailKey) ? "Overview" : _lastRigDetailKey;
                    _currentRigDetailKey = returnDetail;
                    _currentRigDetailLabel = string.IsNullOrWhiteSpace(_lastRigDetailLabel) ? returnDetail : _lastRigDetailLabel;

                    UpdateRigSelection(returnDetail);
                    ConfigureRigInspector(returnDetail);
                    UpdateRigDetailMasks(returnDetail, _currentRigDetailLabel);
                    ClearD6SelectionPanel();
                    UpdateRigTuningNavigationHint();
                    ShowRigTuningOverlay("detail");
                    return true;
                }

                if (string.Equals(_rigTuningState, "Detail", StringComparison.OrdinalIgnoreCase))
                {
                    _rigForwardDetailKey = _currentRigDetailKey;
                    _rigForwardDetailLabel = _currentRigDetailLabel;
                    _rigTuningState = "Overview";
                    ClearD6SelectionPanel();
                    UpdateRigTuningNavigationHint();
                    HideRigTuningOverlay();
                    return true;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releasing the button anywhere over the canvas ends an active handle drag. The event is
        /// marked handled so the release does not also act as a click.
        /// </summary>
        private void RigTuningDetailCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_rigD6Dragging || _rigD6DragButton != null)
                {
                    FinishD6HandleDrag();
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        private void RigTuningDetailCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Leaving the canvas ends the drag only when the button is already up. While it is
                // held the drag continues, so the pointer can briefly leave and come back.
                if (_rigD6Dragging || _rigD6DragButton != null)
                {
                    if (Mouse.LeftButton != MouseButtonState.Pressed)
                        FinishD6HandleDrag();
                }

                HideRigFloatingNavHint();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the floating hint for the pointer's position over empty rig space, checked in
        /// order. A locked hint stays as is. In the FOV view, points outside the blank-hint area
        /// hide the hint. When the shared overview owns the surface, only its status text is shown.
        /// Over a test-pulse target the hint reads "Right-click : test" unless hovering there is
        /// suppressed. Otherwise the hint text is built from the hovered element's string Tag.
        /// </summary>
        private void RigBlankSpace_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e == null)
                    return;

                if (IsRigFloatingTargetHintLocked())
                    return;

                // Without the overview canvas the point stays at 0, 0, and the checks below run
                // against that point.
                Point point = RigOverviewCanvas != null ? e.GetPosition(RigOverviewCanvas) : new Point();

                ClearPluginRigHoverSuppressionIfPointerLeftSuppressedZone(point);

                if (_rigFovViewVisible && RigOverviewCanvas != null && !IsRigFovBlankHintPoint(point))
                {
                    HideRigFloatingNavHint();
                    return;
                }

                var src = e.OriginalSource as DependencyObject;
                bool sourceInsideVisibleOverview = IsSourceInsideSharedVisibleOverview(src);

                if (IsSharedVisibleOverviewOwningOverviewSurface())
                {
                    ClearRigFloatingNavHintImmediate();

                    if (sourceInsideVisibleOverview && IsSharedRigOverviewBlankSpaceClickSource(src))
                        ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);

                    return;
                }

                if (!_rigFovViewVisible && !IsRigTuningOverlayVisible() && IsRigOverviewTestPulseHintPoint(point))
                {
                    Button pluginTestPulseButtonUnderPointer = FindRigTestPulseButtonAtPoint(RigOverviewCanvas, point);
                    if (IsPluginRigHoverSuppressed(pluginTestPulseButtonUnderPointer))
                    {
                        ClearRigFloatingNavHintImmediate();
                        return;
                    }

                    ShowRigFloatingNavHint(e, "Right-click : test", false);
                    return;
                }

                if (!ShouldShowRigFloatingNavHintForSource(src))
                {
                    HideRigFloatingNavHint();
                    return;
                }

                string tag = null;
                var fe = e.OriginalSource as FrameworkElement;
                if (fe != null)
                    tag = fe.Tag as string;

                string hint = BuildRigFloatingNavHintText(tag);
                ShowRigFloatingNavHint(e, hint, true);
            }
            catch
            {
            }
        }
    }
}
