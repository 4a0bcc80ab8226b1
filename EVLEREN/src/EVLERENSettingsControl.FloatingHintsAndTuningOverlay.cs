/*
 * Hit-tests points on the rig overview canvas and drives navigation between its overview and the
 * tuning overlay. The point tests treat a canvas point as blank space only when it misses a set of
 * fixed rectangles, the FOV screen shape, the eye marker and both view lines. The steering-wheel,
 * region and back handlers move _rigTuningState between "Overview", "Detail" and "Scoped" and keep
 * forward and last detail keys as history. Each step then runs UpdateRigSelection,
 * ConfigureRigInspector and UpdateRigDetailMasks, clears the D6 panel and refreshes the nav hint
 * before showing or hiding the overlay. Floating hints are sent to ShowRigOverviewStatusHint
 * rather than placed at the pointer, and the D6 dot hover handlers fill a hover frame from the
 * button's tooltip and its current and stored values.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVLEREN.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using SimHub.Plugins;
using SysPath = System.IO.Path;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl
    {
/// <summary>
/// Returns true only when the point misses every excluded area, tested in this order: three fixed
/// bands on the left, the screen shape, the eye marker, both view lines, then four fixed
/// rectangles. All numbers are canvas coordinates. For example, (100, 100) falls in the first band
/// (X &lt; 430, Y &lt; 252) and gives false. Any exception also gives false, so a failure never
/// counts as blank space.
/// </summary>
private bool IsRigFovBlankHintPoint(Point p)
{
    try
    {
        if (p.X < 430 && p.Y < 252)
            return false;

        if (p.X < 430 && p.Y > 286 && p.Y < 372)
            return false;

        if (p.X < 380 && p.Y > 370 && p.Y < 515)
            return false;

        if (RigFovScreenShape != null)
        {
            double sl = Canvas.GetLeft(RigFovScreenShape);
            double st = Canvas.GetTop(RigFovScreenShape);
            // ActualWidth is used only once it exceeds 1, which means layout has run; before that
            // the declared Width is used. If that Width is NaN, every comparison on the next line
            // is false, so the shape excludes nothing.
            double sw = RigFovScreenShape.ActualWidth > 1 ? RigFovScreenShape.ActualWidth : RigFovScreenShape.Width;
            double sh = RigFovScreenShape.ActualHeight > 1 ? RigFovScreenShape.ActualHeight : RigFovScreenShape.Height;
            // The shape's bounds grow by 10 on every side. A shape at (500, 200) that is 300×150
            // excludes X 490..810 and Y 190..360.
            if (!double.IsNaN(sl) && !double.IsNaN(st) && p.X >= sl - 10 && p.X <= sl + sw + 10 && p.Y >= st - 10 && p.Y <= st + sh + 10)
                return false;
        }

        if (RigFovEyeMarker != null)
        {
            double el = Canvas.GetLeft(RigFovEyeMarker);
            double et = Canvas.GetTop(RigFovEyeMarker);
            // The box runs from 18 before to 34 past the marker's top-left corner. A marker at
            // (600, 400) excludes X 582..634 and Y 382..434.
            if (!double.IsNaN(el) && !double.IsNaN(et) && p.X >= el - 18 && p.X <= el + 34 && p.Y >= et - 18 && p.Y <= et + 34)
                return false;
        }

        // DistanceToSegment returns double.MaxValue for a null line, so an absent line never
        // excludes a point.
        if (DistanceToSegment(p, RigFovViewLineUpper) < 12)
            return false;

        if (DistanceToSegment(p, RigFovViewLineLower) < 12)
            return false;

        if (p.X >= 780 && p.X <= 1195 && p.Y >= 235 && p.Y <= 615)
            return false;

        if (p.X >= 455 && p.X <= 835 && p.Y >= 180 && p.Y <= 535)
            return false;

        if (p.X >= 190 && p.X <= 1180 && p.Y >= 555 && p.Y <= 630)
            return false;

        if (p.X >= 250 && p.X <= 660 && p.Y >= 455 && p.Y <= 595)
            return false;

        return true;
    }
    catch { return false; }
}

/// <summary>
/// Without the overview canvas there is nothing to search, so the answer is false.
/// </summary>
private bool IsRigOverviewTestPulseHintPoint(Point p)
{
    try
    {
        if (RigOverviewCanvas == null)
            return false;

        return IsRigTestPulseButtonAtPoint(RigOverviewCanvas, p);
    }
    catch { return false; }
}

private bool IsRigTestPulseButtonAtPoint(DependencyObject parent, Point p)
{
    // The lookup result is reduced to a bool, and any exception during the search counts as no
    // button.
    try { return FindRigTestPulseButtonAtPoint(parent, p) != null; } catch { }
    return false;
}

/// <summary>
/// Converts the element's own 0..w, 0..h box into canvas coordinates, which takes any transforms
/// into account. It then grows the box by 5 each way, so a 40×20 element placed at canvas (100, 50)
/// matches X 95..145 and Y 45..75. TransformToAncestor throws when the element is not under
/// RigOverviewCanvas; that throw is caught and gives false.
/// </summary>
private bool IsPointInsideElementOnRigCanvas(FrameworkElement element, Point p)
{
    try
    {
        if (element == null || RigOverviewCanvas == null)
            return false;

        // Falls back to the declared size before layout; a NaN or zero size fails the check below.
        double w = element.ActualWidth > 1 ? element.ActualWidth : element.Width;
        double h = element.ActualHeight > 1 ? element.ActualHeight : element.Height;

        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0)
            return false;

        GeneralTransform transform = element.TransformToAncestor(RigOverviewCanvas);
        Rect bounds = transform.TransformBounds(new Rect(0, 0, w, h));
        bounds.Inflate(5, 5);
        return bounds.Contains(p);
    }
    catch { return false; }
}

/// <summary>
/// Walks up from the element itself, using the visual parent and falling back to the logical
/// parent. It returns false as soon as any FrameworkElement on the path is not Visible, including
/// the canvas itself. It returns true only on reaching RigOverviewCanvas, so an element outside the
/// canvas is never counted as visible.
/// </summary>
private bool IsElementEffectivelyVisible(FrameworkElement element)
{
    try
    {
        DependencyObject current = element;

        while (current != null)
        {
            FrameworkElement fe = current as FrameworkElement;
            if (fe != null && fe.Visibility != Visibility.Visible)
                return false;

            if (current == RigOverviewCanvas)
                return true;

            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }
    }
    catch { }

    return false;
}

/// <summary>
/// Projects the point onto the line to get a fraction t, clamps t to 0..1 so the nearest point
/// stays on the segment, and returns the distance to that nearest point. X1..Y2 are used as they
/// stand, with no canvas offset added.
/// </summary>
private static double DistanceToSegment(Point p, System.Windows.Shapes.Line line)
{
    try
    {
        if (line == null)
            return double.MaxValue;

        double x1 = line.X1;
        double y1 = line.Y1;
        double x2 = line.X2;
        double y2 = line.Y2;

        double dx = x2 - x1;
        double dy = y2 - y1;
        double len2 = dx * dx + dy * dy;

        // A zero-length line has no direction, and dividing by len2 would blow up, so the distance
        // to the start point is returned instead.
        if (len2 < 0.0001)
        {
            double vx0 = p.X - x1;
            double vy0 = p.Y - y1;
            return Math.Sqrt(vx0 * vx0 + vy0 * vy0);
        }

        // Example: a line from (0,0) to (10,0) and the point (15,5) give len2 = 100 and t =
        // 150/100 = 1.5, which clamps to 1. The nearest point is then (10,0), at a distance of √50
        // ≈ 7.07.
        double t = ((p.X - x1) * dx + (p.Y - y1) * dy) / len2;
        if (t < 0) t = 0;
        if (t > 1) t = 1;

        double cx = x1 + t * dx;
        double cy = y1 + t * dy;
        double vx = p.X - cx;
        double vy = p.Y - cy;
        return Math.Sqrt(vx * vx + vy * vy);
    }
    catch { return double.MaxValue; }
}


/// <summary>
/// The text goes to the shared status hint with the same false flag that every other hint path here
/// passes.
/// </summary>
private void ShowSharedOverviewFloatingHint(System.Windows.Input.MouseEventArgs e, string text, bool lockPosition)
{
    try
    {
        ShowRigOverviewStatusHint(text, false);
    }
    catch { }
}

private void ClearRigFloatingNavHintImmediate()
{
    try
    {
        if (RigFloatingNavHint != null)
        {
            // Passing null removes any running opacity animation; without this the animation would
            // keep overriding the local Opacity = 0 set next.
            RigFloatingNavHint.BeginAnimation(UIElement.OpacityProperty, null);
            RigFloatingNavHint.Opacity = 0;
            RigFloatingNavHint.Visibility = Visibility.Collapsed;
        }
    }
    catch { }
}

/// <summary>
/// Hands the adapter the fixed list of panels, the FOV parts and the two containment checks. A
/// declined call yields false; otherwise the adapter's handled flag is the answer.
/// </summary>
private bool ShouldShowRigFloatingNavHintForSource(DependencyObject source)
{
    try
    {
        bool handled;
        string visibleFloatingHintText;
        if (!EvlerenPluginVisibleSurfaceConsumptionAdapter.TryShouldShowVisibleFloatingNavHintForSource(
            source,
            new DependencyObject[]
            {
                StPremiumToastPanel,
                RigD6SelectionPanel,
                RigDetailHoverInfoFrame,
                RigOverviewSideChooser,
                RigFovInputPanel,
                RigFovOutputCard,
                RigFovScreenShape,
                RigFovScreenFace,
                RigFovEyeMarker,
                RigFovViewLineUpper,
                RigFovViewLineLower
            },
            IsSourceInsideElement,
            IsSourceInsideD6PrototypeHandle,
            out handled,
            out visibleFloatingHintText))
            return false;

        return handled;
    }
    catch { }

    return false;
}
/// <summary>
/// The hint text depends on the tuning state, on whether the full four-corner view is open, and on
/// the hovered region.
/// </summary>
private string BuildRigFloatingNavHintText(string region)
{
    return EvlerenPluginVisibleSurfaceConsumptionAdapter.BuildVisibleFloatingNavHintText(
        _rigTuningState,
        IsFullFourCornerDetailView(),
        region);
}


private void ShowRigFloatingNavHint(System.Windows.Input.MouseEventArgs e, string text, bool isBlankSpaceHint = false)
{
    try
    {
        // The floating element is collapsed first, so only the status hint shows the text.
        ClearRigFloatingNavHintImmediate();
        ShowRigOverviewStatusHint(text, false);
    }
    catch { }
}

/// <summary>
/// Prefers the live Mouse position and falls back to the event's position. A candidate is accepted
/// only when it is finite and within 80 of the canvas on every side; on a 1280×720 canvas, (1400,
/// 100) is rejected because 1400 &gt; 1360. If no candidate passes, or the canvas is missing, the
/// result is the fixed point (24, 24).
/// </summary>
private Point GetRigFloatingHintCanvasPoint(System.Windows.Input.MouseEventArgs e, double canvasWidth, double canvasHeight)
{
    try
    {
        if (RigOverviewCanvas == null)
            return new Point(24, 24);

        Point p = Mouse.GetPosition(RigOverviewCanvas);
        if (IsFiniteRigPoint(p) && p.X >= -80 && p.Y >= -80 && p.X <= canvasWidth + 80 && p.Y <= canvasHeight + 80)
            return p;

        if (e != null)
        {
            p = e.GetPosition(RigOverviewCanvas);
            if (IsFiniteRigPoint(p) && p.X >= -80 && p.Y >= -80 && p.X <= canvasWidth + 80 && p.Y <= canvasHeight + 80)
                return p;
        }
    }
    catch { }

    return new Point(24, 24);
}



private static bool IsFiniteRigPoint(Point p)
{
    try
    {
        return !double.IsNaN(p.X) && !double.IsNaN(p.Y) &&
               !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
    }
    catch { return false; }
}

/// <summary>
/// Prefers the declared Width, then RenderSize, then ActualWidth, and accepts each only when it is
/// over 80 so that a collapsed or not-yet-measured canvas is skipped. Otherwise it returns 1280.
/// RenderSize cannot be NaN, so it needs no NaN check.
/// </summary>
private double GetRigOverviewCanvasUsableWidth()
{
    try
    {
        if (RigOverviewCanvas != null)
        {
            if (!double.IsNaN(RigOverviewCanvas.Width) && RigOverviewCanvas.Width > 80)
                return RigOverviewCanvas.Width;

            if (RigOverviewCanvas.RenderSize.Width > 80)
                return RigOverviewCanvas.RenderSize.Width;

            if (!double.IsNaN(RigOverviewCanvas.ActualWidth) && RigOverviewCanvas.ActualWidth > 80)
                return RigOverviewCanvas.ActualWidth;
        }
    }
    catch { }

    return 1280.0;
}

/// <summary>
/// Uses the same order as the width lookup, with 720 as the fallback.
/// </summary>
private double GetRigOverviewCanvasUsableHeight()
{
    try
    {
        if (RigOverviewCanvas != null)
        {
            if (!double.IsNaN(RigOverviewCanvas.Height) && RigOverviewCanvas.Height > 80)
                return RigOverviewCanvas.Height;

            if (RigOverviewCanvas.RenderSize.Height > 80)
                return RigOverviewCanvas.RenderSize.Height;

            if (!double.IsNaN(RigOverviewCanvas.ActualHeight) && RigOverviewCanvas.ActualHeight > 80)
                return RigOverviewCanvas.ActualHeight;
        }
    }
    catch { }

    return 720.0;
}

private void HideRigFloatingNavHint()
{
    ClearRigFloatingNavHintImmediate();
}


/// <summary>
/// The five region hit zones are clickable only in the full four-corner view; in any other state
/// they are collapsed so they cannot catch clicks.
/// </summary>
private void UpdateRigDetailRegionHitZones()
{
    try
    {
        bool visible = IsFullFourCornerDetailView();
        Visibility vis = visible ? Visibility.Visible : Visibility.Collapsed;

        if (RigDetailRegionFrontHit != null) RigDetailRegionFrontHit.Visibility = vis;
        if (RigDetailRegionRearHit != null) RigDetailRegionRearHit.Visibility = vis;
        if (RigDetailRegionLeftHit != null) RigDetailRegionLeftHit.Visibility = vis;
        if (RigDetailRegionRightHit != null) RigDetailRegionRightHit.Visibility = vis;
        if (RigDetailRegionPowertrainHit != null) RigDetailRegionPowertrainHit.Visibility = vis;
    }
    catch { }
}

/// <summary>
/// Ignored outside the full four-corner view. If the D6 selection panel is open, the first click
/// only closes it and is marked handled. Otherwise the sender's Tag string names the region.
/// </summary>
private void RigDetailRegion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
    try
    {
        if (!IsFullFourCornerDetailView())
            return;

        if (IsD6SelectionPanelVisible())
        {
            ClearD6SelectionPanel();
            e.Handled = true;
            return;
        }

        FrameworkElement fe = sender as FrameworkElement;
        string direction = fe != null ? fe.Tag as string : null;

        ShowRigDetailRegion(direction);
        e.Handled = true;
    }
    catch { }
}

private void RigDetailRegion_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
{
    try
    {
        TryHandleRigRightClickOnce(e);
    }
    catch { }
}

/// <summary>
/// Builds the key and label from the trimmed direction. " Front " gives "DetailRegionFront" with
/// the label "Front detail"; "Powertrain", in any letter case, gets its own label. Both forward and
/// last history are reset to the overview, so back and forward from here return to the full-corner
/// layer. The state becomes "Scoped" and the overlay opens with the "scope" transition.
/// </summary>
private void ShowRigDetailRegion(string direction)
{
    try
    {
        if (string.IsNullOrWhiteSpace(direction))
            return;

        string dir = direction.Trim();
        string detailKey = "DetailRegion" + dir;
        string detailLabel = string.Equals(dir, "Powertrain", StringComparison.OrdinalIgnoreCase) ? "Steering / pedals / shifter" : dir + " detail";

        HideRigOverviewSideChooser();
        HideRigDetailHoverInfo();
        ClearD6SelectionPanel();

        _rigForwardDetailKey = "Overview";
        _rigForwardDetailLabel = "Full 4-corner detail";
        _lastRigDetailKey = "Overview";
        _lastRigDetailLabel = "Full 4-corner detail";

        _currentRigDetailKey = detailKey;
        _currentRigDetailLabel = detailLabel;
        _rigTuningState = "Scoped";
        UpdateRigSelection(detailKey);
        ConfigureRigInspector(detailKey);
        UpdateRigDetailMasks(detailKey, detailLabel);
        UpdateRigTuningNavigationHint();
        ShowRigTuningOverlay("scope");
    }
    catch { }
}

/// <summary>
/// Cycles the view. With the overlay open, the state "Detail" and a stored forward key, it goes
/// forward into that scope. "Scoped" steps back to Detail. "Detail" with the overlay open and no
/// forward key closes to Overview. Any other state opens Detail at the last key, or at "Overview".
/// The first branch is checked before the third, so a stored forward key keeps Detail from closing.
/// </summary>
private void RigSteeringWheelButton_Click(object sender, RoutedEventArgs e)
{
    try
    {
        HideRigOverviewSideChooser();

        if (IsRigTuningOverlayVisible() && string.Equals(_rigTuningState, "Detail", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_rigForwardDetailKey))
        {
            _rigTuningState = "Scoped";
            _currentRigDetailKey = _rigForwardDetailKey;
            _currentRigDetailLabel = string.IsNullOrWhiteSpace(_rigForwardDetailLabel) ? _rigForwardDetailKey : _rigForwardDetailLabel;
            UpdateRigSelection(_currentRigDetailKey);
            ConfigureRigInspector(_currentRigDetailKey);
            UpdateRigDetailMasks(_currentRigDetailKey, _currentRigDetailLabel);
            ClearD6SelectionPanel();
            UpdateRigTuningNavigationHint();
            ShowRigTuningOverlay("scope");
            return;
        }

        if (string.Equals(_rigTuningState, "Scoped", StringComparison.OrdinalIgnoreCase))
        {
            // Keep the current scope as forward history and reveal the
            // full-corner layer without hiding the panel.
            _rigTuningState = "Detail";
            _rigForwardDetailKey = _currentRigDetailKey;
            _rigForwardDetailLabel = _currentRigDetailLabel;
            string overviewKey = string.IsNullOrWhiteSpace(_lastRigDetailKey) ? "Overview" : _lastRigDetailKey;
            _currentRigDetailKey = overviewKey;
            _currentRigDetailLabel = string.IsNullOrWhiteSpace(_lastRigDetailLabel) ? overviewKey : _lastRigDetailLabel;
            UpdateRigSelection(overviewKey);
            ConfigureRigInspector(overviewKey);
            // The masks are reset with "Overview" and an empty label whatever the selected key is,
            // unlike the final branch, which passes the key and its label.
            UpdateRigDetailMasks("Overview", "");
            ClearD6SelectionPanel();
            UpdateRigTuningNavigationHint();
            ShowRigTuningOverlay("detail");
            return;
        }

        if (string.Equals(_rigTuningState, "Detail", StringComparison.OrdinalIgnoreCase) && IsRigTuningOverlayVisible())
        {
            _rigTuningState = "Overview";
            // Saving the current key as forward lets the next press reopen the same detail through
            // the first branch.
            _rigForwardDetailKey = _currentRigDetailKey;
            _rigForwardDetailLabel = _currentRigDetailLabel;
            ClearD6SelectionPanel();
            UpdateRigTuningNavigationHint();
            HideRigDetailHoverInfo();
            HideRigTuningOverlay();
            return;
        }

        _rigTuningState = "Detail";
        string detailKey = string.IsNullOrWhiteSpace(_lastRigDetailKey) ? "Overview" : _lastRigDetailKey;
        _currentRigDetailKey = detailKey;
        _currentRigDetailLabel = string.IsNullOrWhiteSpace(_lastRigDetailLabel) ? detailKey : _lastRigDetailLabel;
        UpdateRigSelection(detailKey);
        ConfigureRigInspector(detailKey);
        UpdateRigDetailMasks(detailKey, _currentRigDetailLabel);
        ClearD6SelectionPanel();
        UpdateRigTuningNavigationHint();
        ShowRigTuningOverlay("detail");
    }
    catch { }
}

/// <summary>
/// Refreshes the region hit zones before anything else, then empties and collapses the text nav
/// hint. The detail status text is restored only while the overlay is visible.
/// </summary>
private void UpdateRigTuningNavigationHint()
{
    try
    {
        UpdateRigDetailRegionHitZones();

        if (RigTuningNavHint != null)
        {
            RigTuningNavHint.Text = string.Empty;
            RigTuningNavHint.Visibility = Visibility.Collapsed;
        }

        if (IsRigTuningOverlayVisible())
            ShowRigOverviewStatusHint(RigDetailStatusHintText, false);
    }
    catch { }
}

private void ShowRigTuningOverlay(string transitionMode = "detail")
{
    try
    {
        // Z-index 120 places the overlay above its sibling canvas content before it animates in.
        if (RigTuningOverlay != null)
            Panel.SetZIndex(RigTuningOverlay, 120);

        ShowRigOverviewStatusHint(RigDetailStatusHintText, false);
        RefreshRigOverviewStatusHintVisibility();
        // The status reset timer is stopped after the detail hint is set, so it does not replace
        // that text while the overlay is open.
        _rigOverviewStatusResetTimer.Stop();

        string adapterResult;
        // The callback refreshes the FOV camera button, the shaker zones and the hit zones, then
        // syncs the shared detail view and ownership with the new rig state.
        EvlerenPluginVisibleSurfaceConsumptionAdapter.TryShowVisibleDetailOverlay(
            RigTuningOverlay,
            RigTuningOverlayScale,
            RigTuningOverlayTranslate,
            transitionMode,
            delegate
            {
                UpdateRigFovCameraButtonVisibility();
                UpdateRigAdditionalShakerZonesVisibility();
                UpdateRigDetailRegionHitZones();
                TrySyncSharedPluginRootDetailViewForCurrentRigState();
                TrySyncSharedVisibleRigDetailOwnershipForCurrentRigState();
            },
            out adapterResult);
    }
    catch
    {
        // If the adapter throws, the overlay is forced visible and fully opaque with no animation.
        if (RigTuningOverlay != null)
        {
            RigTuningOverlay.Visibility = Visibility.Visible;
            RigTuningOverlay.Opacity = 1.0;
        }
    }
}

/// <summary>
/// From "Scoped", back goes to Detail at the last key and keeps the scope as forward. From any
/// other state it closes to Overview, and the current key becomes forward only when leaving Detail.
/// If anything throws, the overlay is still hidden.
/// </summary>
private void RigTuningBackButton_Click(object sender, RoutedEventArgs e)
{
    try
    {
        HideRigOverviewSideChooser();
        HideRigDetailHoverInfo();

        if (string.Equals(_rigTuningState, "Scoped", StringComparison.OrdinalIgnoreCase))
        {
            _rigForwardDetailKey = _currentRigDetailKey;
            _rigForwardDetailLabel = _currentRigDetailLabel;
            _rigTuningState = "Detail";
            string detailKey = string.IsNullOrWhiteSpace(_lastRigDetailKey) ? "Overview" : _lastRigDetailKey;
            _currentRigDetailKey = detailKey;
            _currentRigDetailLabel = string.IsNullOrWhiteSpace(_lastRigDetailLabel) ? detailKey : _lastRigDetailLabel;
            UpdateRigSelection(detailKey);
            ConfigureRigInspector(detailKey);
            UpdateRigDetailMasks("Overview", "");
            ClearD6SelectionPanel();
            UpdateRigTuningNavigationHint();
            ShowRigTuningOverlay("detail");
            return;
        }

        if (string.Equals(_rigTuningState, "Detail", StringComparison.OrdinalIgnoreCase))
        {
            _rigForwardDetailKey = _currentRigDetailKey;
            _rigForwardDetailLabel = _currentRigDetailLabel;
        }

        _rigTuningState = "Overview";
        ClearD6SelectionPanel();
        UpdateRigTuningNavigationHint();
        HideRigTuningOverlay();
    }
    catch
    {
        HideRigTuningOverlay();
    }
}

/// <summary>
/// Passes two callbacks: one refreshes the hit zones, and the other restores the FOV button and
/// shaker zones and clears the shared ownership state. The second callback switches the active view
/// back to Cockpit with the default status text only when the FOV view is not showing. If the
/// adapter throws, the overlay is collapsed directly and the ownership state is cleared.
/// </summary>
private void HideRigTuningOverlay()
{
    try
    {
        string adapterResult;
        EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHideVisibleDetailOverlay(
            RigTuningOverlay,
            RigTuningOverlayScale,
            RigTuningOverlayTranslate,
            delegate
            {
                UpdateRigDetailRegionHitZones();
            },
            delegate
            {
                UpdateRigFovCameraButtonVisibility();
                UpdateRigAdditionalShakerZonesVisibility();
                TryClearSharedVisibleRigDetailOwnershipState();

                if (!_rigFovViewVisible)
                {
                    TrySyncSharedPluginRootActiveView(EvlerenUiViewId.Cockpit);
                    ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);
                }
                RefreshRigOverviewStatusHintVisibility();
            },
            out adapterResult);
    }
    catch
    {
        if (RigTuningOverlay != null) RigTuningOverlay.Visibility = Visibility.Collapsed;
        TryClearSharedVisibleRigDetailOwnershipState();
        UpdateRigFovCameraButtonVisibility();
    }
}


/// <summary>
/// A string tooltip is trimmed and returned as is; any other tooltip object is turned into text
/// with ToString. A null button or tooltip gives an empty string.
/// </summary>
private static string GetButtonToolTipText(Button button)
{
    try
    {
        if (button == null || button.ToolTip == null)
            return string.Empty;

        string raw = button.ToolTip as string;
        if (!string.IsNullOrWhiteSpace(raw))
            return raw.Trim();

        return button.ToolTip.ToString().Trim();
    }
    catch { return string.Empty; }
}


private void RigD6WheelHint_MouseEnter(object sender, MouseEventArgs e)
{
    SetD6WheelHintsVisible(true, GetD6WheelCornerFromElement(sender as FrameworkElement));
}

private void RigD6WheelHint_MouseLeave(object sender, MouseEventArgs e)
{
    SetD6WheelHintsVisible(false, GetD6WheelCornerFromElement(sender as FrameworkElement));
}

/// <summary>
/// Exact codes and full names are matched first, ignoring case. After that, lowercase substrings
/// are tried, so "WheelFrontLeftHint" gives "FL". The substring checks run FL, FR, RL, RR, so a
/// name that holds front, left and right gives "FL". Anything unmatched gives an empty string.
/// </summary>
private static string NormalizeD6WheelCorner(string raw)
{
    if (string.IsNullOrWhiteSpace(raw))
        return string.Empty;

    raw = raw.Trim();

    if (raw.Equals("FL", StringComparison.OrdinalIgnoreCase) || raw.Equals("FrontLeft", StringComparison.OrdinalIgnoreCase))
        return "FL";
    if (raw.Equals("FR", StringComparison.OrdinalIgnoreCase) || raw.Equals("FrontRight", StringComparison.OrdinalIgnoreCase))
        return "FR";
    if (raw.Equals("RL", StringComparison.OrdinalIgnoreCase) || raw.Equals("RearLeft", StringComparison.OrdinalIgnoreCase))
        return "RL";
    if (raw.Equals("RR", StringComparison.OrdinalIgnoreCase) || raw.Equals("RearRight", StringComparison.OrdinalIgnoreCase))
        return "RR";

    string lower = raw.ToLowerInvariant();

    if (lower.Contains("frontleft") || (lower.Contains("front") && lower.Contains("left")))
        return "FL";
    if (lower.Contains("frontright") || (lower.Contains("front") && lower.Contains("right")))
        return "FR";
    if (lower.Contains("rearleft") || (lower.Contains("rear") && lower.Contains("left")))
        return "RL";
    if (lower.Contains("rearright") || (lower.Contains("rear") && lower.Contains("right")))
        return "RR";

    return string.Empty;
}

/// <summary>
/// The Tag is tried first and the element's Name is used only when the Tag yields no corner.
/// </summary>
private static string GetD6WheelCornerFromElement(FrameworkElement element)
{
    try
    {
        if (element == null)
            return string.Empty;

        string fromTag = NormalizeD6WheelCorner(element.Tag as string);
        if (!string.IsNullOrWhiteSpace(fromTag))
            return fromTag;

        return NormalizeD6WheelCorner(element.Name);
    }
    catch { }

    return string.Empty;
}

private static string GetD6WheelCornerFromTag(string tag)
{
    return NormalizeD6WheelCorner(tag);
}

private void SetD6WheelHintsVisible(bool visible)
{
    SetD6WheelHintsVisible(visible, string.Empty);
}

/// <summary>
/// Hiding, or a blank corner, collapses all eight wheel hints; a blank corner with visible = true
/// therefore just clears them. Showing a named corner skips that collapse and turns on only that
/// corner's two hints, leaving the other corners as they were. A corner that normalizes to empty
/// shows nothing.
/// </summary>
private void SetD6WheelHintsVisible(bool visible, string corner)
{
    try
    {
        if (!visible || string.IsNullOrWhiteSpace(corner))
        {
            if (RigD6WheelHintRoadFeelFL != null) RigD6WheelHintRoadFeelFL.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintTyreScrubFL != null) RigD6WheelHintTyreScrubFL.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintRoadFeelFR != null) RigD6WheelHintRoadFeelFR.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintTyreScrubFR != null) RigD6WheelHintTyreScrubFR.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintRoadFeelRL != null) RigD6WheelHintRoadFeelRL.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintTyreScrubRL != null) RigD6WheelHintTyreScrubRL.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintRoadFeelRR != null) RigD6WheelHintRoadFeelRR.Visibility = Visibility.Collapsed;
            if (RigD6WheelHintTyreScrubRR != null) RigD6WheelHintTyreScrubRR.Visibility = Visibility.Collapsed;

            if (!visible)
                return;
        }

        corner = NormalizeD6WheelCorner(corner);

        if (corner == "FL")
        {
            if (RigD6WheelHintRoadFeelFL != null) RigD6WheelHintRoadFeelFL.Visibility = Visibility.Visible;
            if (RigD6WheelHintTyreScrubFL != null) RigD6WheelHintTyreScrubFL.Visibility = Visibility.Visible;
        }
        else if (corner == "FR")
        {
            if (RigD6WheelHintRoadFeelFR != null) RigD6WheelHintRoadFeelFR.Visibility = Visibility.Visible;
            if (RigD6WheelHintTyreScrubFR != null) RigD6WheelHintTyreScrubFR.Visibility = Visibility.Visible;
        }
        else if (corner == "RL")
        {
            if (RigD6WheelHintRoadFeelRL != null) RigD6WheelHintRoadFeelRL.Visibility = Visibility.Visible;
            if (RigD6WheelHintTyreScrubRL != null) RigD6WheelHintTyreScrubRL.Visibility = Visibility.Visible;
        }
        else if (corner == "RR")
        {
            if (RigD6WheelHintRoadFeelRR != null) RigD6WheelHintRoadFeelRR.Visibility = Visibility.Visible;
            if (RigD6WheelHintTyreScrubRR != null) RigD6WheelHintTyreScrubRR.Visibility = Visibility.Visible;
        }
    }
    catch { }
}

/// <summary>
/// Only the RoadFeel and TyreScrub effect keys carry wheel-corner hints.
/// </summary>
private static bool IsD6WheelHintTag(string tag)
{
    string effect = GetD6PrototypeEffectKey(tag);
    return string.Equals(effect, "RoadFeel", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(effect, "TyreScrub", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Splits the tooltip into a title and effects text. A ":::" separator is preferred and skipped as
/// 3 characters; otherwise the first '-' is used and skipped as 1. "Front left ::: Road feel" gives
/// "Front left" and "Road feel", and "Seat - Rumble" gives "Seat" and "Rumble". With no separator,
/// both parts are the whole tooltip. A separator at the very start leaves the title empty, which
/// becomes "Effect target".
/// </summary>
private void RigDetailDot_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
{
    try
    {
        Button source = sender as Button;
        // When the sender is not a Button, the tag is empty and GetButtonToolTipText(null) returns
        // an empty tooltip.
        string tag = source != null ? source.Tag as string : string.Empty;
        if (IsD6WheelHintTag(tag))
            SetD6WheelHintsVisible(true, GetD6WheelCornerFromTag(tag));
        string tooltip = GetButtonToolTipText(source);

        string effectsText = string.Empty;
        string title = tooltip;
        int titleSplitLength = 1;

        int split = tooltip.IndexOf(":::", StringComparison.Ordinal);
        if (split >= 0)
            titleSplitLength = 3;

        if (split < 0)
            split = tooltip.IndexOf('-');
        if (split >= 0)
        {
            title = tooltip.Substring(0, split).Trim();
            effectsText = tooltip.Substring(split + titleSplitLength).Trim();
        }

        if (string.IsNullOrWhiteSpace(title))
            title = "Effect target";

        if (string.IsNullOrWhiteSpace(effectsText))
            effectsText = tooltip;

        if (RigDetailHoverInfoTitle != null)
            RigDetailHoverInfoTitle.Text = title;

        if (RigDetailHoverInfoEffects != null)
            RigDetailHoverInfoEffects.Text = effectsText;

        if (RigDetailHoverInfoHint != null)
            RigDetailHoverInfoHint.Text = GetD6PrototypeTooltipHint(tag);

        UpdateRigDetailHoverValueText(source);

        if (RigDetailHoverInfoFrame != null)
        {
            PositionRigDetailHoverInfo(e);
            RigDetailHoverInfoFrame.Visibility = Visibility.Visible;
            // The fade starts from the frame's current opacity, so entering again halfway through
            // a fade continues from there instead of jumping back to zero.
            RigDetailHoverInfoFrame.BeginAnimation(
                UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    RigDetailHoverInfoFrame.Opacity,
                    1.0,
                    TimeSpan.FromMilliseconds(100)));
        }
        StartD6DotPulse(source);
    }
    catch { }
}


/// <summary>
/// Both the frame position and the values are refreshed on every move, so a value that changes
/// while hovering shows up at once.
/// </summary>
private void RigDetailDot_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
{
    try
    {
        PositionRigDetailHoverInfo(e);
        UpdateRigDetailHoverValueText(sender as Button);
    }
    catch { }
}

/// <summary>
/// Tags that are not D6 prototype tags clear both value lines, so values from an earlier dot are
/// not left on screen.
/// </summary>
private void UpdateRigDetailHoverValueText(Button button)
{
    try
    {
        if (RigDetailHoverInfoValues == null || button == null)
            return;

        string tag = button.Tag as string;
        if (!IsD6PrototypeTag(tag))
        {
            if (RigDetailHoverInfoOriginalValues != null)
                RigDetailHoverInfoOriginalValues.Text = string.Empty;

            RigDetailHoverInfoValues.Text = string.Empty;
            return;
        }

        if (RigDetailHoverInfoOriginalValues != null)
            RigDetailHoverInfoOriginalValues.Text = BuildD6HoverStoredValueText(tag);

        RigDetailHoverInfoValues.Text = BuildD6HoverCurrentValueText(tag);
    }
    catch { }
}

/// <summary>
/// The two combined effects show two formatted lines, one per part. Every other effect shows a
/// single line for its group. If anything throws, the text "0.50" is returned.
/// </summary>
private string BuildD6HoverCurrentValueText(string tag)
{
    try
    {
        string effect = GetD6PrototypeEffectKey(tag);

        if (string.Equals(effect, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
        {
            return FormatD7Value("Engine", GetD7DisplayValue("Engine")) +
                   Environment.NewLine +
                   FormatD7Value("Drivetrain", GetD7DisplayValue("Drivetrain"));
        }

        if (string.Equals(effect, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
        {
            return FormatD7Value("ClutchEngagement", GetD7DisplayValue("ClutchEngagement")) +
                   Environment.NewLine +
                   FormatD7Value("GearboxShifts", GetD7DisplayValue("GearboxShifts"));
        }

        string group = GetD6PrototypeGroup(tag);
        return FormatD7Value(group, GetD7DisplayValue(group));
    }
    catch { return "0.50"; }
}
}
}
