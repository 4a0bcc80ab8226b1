/*
 * Handles this settings control's buttons and connects the shared plugin root, rig overview, FOV
 * and detail surfaces to it. Almost all of the work is handed to EvlerenUiRootCarrierAdapter and
 * EvlerenPluginVisibleSurfaceConsumptionAdapter, which receive controls, callbacks and
 * getter/setter lambdas over this class's fields. After load, the root surface warm-up gets the
 * post-install steps: event bridge, overview, FOV ownership handoff and detail. Rig zone clicks
 * from the root and from the visible overview reach the same handlers, which write selection,
 * detail key/label and tuning-state fields that the later sync calls read back. Most methods catch
 * and discard exceptions, so a failing step leaves the UI as it was.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVLEREN.Core.Setup;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        private void ReleaseNotesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing happens when the DataContext is not an EVLERENPlugin or the URL is
                // blank.
                var plugin = DataContext as EVLERENPlugin;
                if (plugin == null) return;

                var url = plugin.ReleaseNotesUrl;
                if (string.IsNullOrWhiteSpace(url)) return;

                // UseShellExecute = true makes the shell open the URL with its registered handler
                // instead of trying to start it as an executable path. Any failure to launch is
                // swallowed by the catch below.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }


        private void DemoBoostButton_Click(object sender, RoutedEventArgs e)
        {
            // The demo button and the premium preview toggle share one activation path, so both
            // give the same result.
            ActivateStPremiumPreviewFromUi();
        }

        private void StPremiumPreviewToggle_Click(object sender, RoutedEventArgs e)
        {
            ActivateStPremiumPreviewFromUi();
        }

        private void ActivateStPremiumPreviewFromUi()
        {
            // The premium toast is put in front and expanded before the plugin starts the preview.
            // The plugin is then told to notify the settings UI so bound values refresh. Without a
            // plugin, only the toast layout changes.
            try
            {
                SetStPremiumToastLayerPreference(true);
                SetStPremiumToastExpanded(true);

                var plugin = DataContext as EVLERENPlugin;
                if (plugin != null)
                {
                    plugin.ActivateDemoBoostPreview();
                    plugin.NotifySettingsUiChanged();
                }
            }
            catch { }
        }

        private void InstallSharedPluginRootWarmupProbe()
        {
            try
            {
                // The getter and setter lambdas over _sharedPluginRootWarmupProbeStarted let the
                // adapter check and mark the probe as started, so scheduling can be limited to
                // once per control. The error message output is ignored.
                EvlerenUiRootCarrierAdapter.TryScheduleRootPostLoadWarmup(
                    this,
                    () => _sharedPluginRootWarmupProbeStarted,
                    () => _sharedPluginRootWarmupProbeStarted = true,
                    TryWarmSharedPluginRootSurfaceAfterLoad,
                    out var errorMessage);
            }
            catch { }
        }

        private void TryWarmSharedPluginRootSurfaceAfterLoad()
        {
            try
            {
                // After SharedPluginRoot's surface is warmed, the delegate hands the four install
                // steps to the adapter in this order: event bridge, rig overview, FOV ownership
                // handoff, rig detail. The outputs are discarded and exceptions are swallowed.
                EvlerenUiRootCarrierAdapter.TryWarmPluginRootSurface(
                    SharedPluginRoot,
                    delegate
                    {
                        EvlerenUiRootCarrierAdapter.TryRunRootPostSurfaceInstallSteps(
                            InstallSharedPluginRootEventBridge,
                            TryInstallSharedRigOverview,
                            TryWarmSharedRigFovOwnershipHandoff,
                            TryInstallSharedRigDetail,
                            out _);
                    },
                    out _,
                    out _);
            }
            catch (Exception) { }
        }

        private void InstallSharedPluginRootEventBridge()
        {
            try
            {
                // The flag is set only after the attach succeeds, so a failed attach is tried
                // again the next time this runs. A successful one is never repeated, which avoids
                // duplicate handlers.
                if (_sharedPluginRootEventBridgeInstalled) return;

                if (!EvlerenUiRootCarrierAdapter.TryAttachRootEventHandlers(
                        SharedPluginRoot,
                        SharedPluginRoot_RigZoneClicked,
                        SharedPluginRoot_RigZoneRightClicked,
                        SharedPluginRoot_ActiveViewChanged,
                        SharedPluginRoot_HostCommandRequested,
                        out _))
                {
                    return;
                }

                _sharedPluginRootEventBridgeInstalled = true;
            }
            catch (Exception) { }
        }

        private void SharedPluginRoot_RigZoneClicked(object sender, RigZoneInteractionEventArgs e)
        {
            // Hover info panels are hidden before the click is dispatched, so no stale hover panel
            // stays over the view the click leads to.
            HideAllSharedRigHoverInfoPanels();
            EvlerenPluginVisibleSurfaceConsumptionAdapter.TryDispatchVisibleRigZoneEvent(
                e,
                TryHandleSharedPluginRootRigZoneClick,
                out _);
        }

        private bool TryHandleSharedPluginRootRigZoneClick(RigZoneInteractionEventArgs e)
        {
            try
            {
                // All of the click's effects are handed to the adapter as callbacks: hiding the
                // side chooser, storing the selected label, resolving a navigation key, updating
                // the selection, inspector and detail masks, recording the current detail
                // key/label, setting tuning state, clearing the D6 panel, updating the navigation
                // hint and showing the tuning overlay. The first argument is a predicate that
                // always returns false.
                return EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleSharedRigZoneClick(
                    e,
                    () => false,
                    HideRigOverviewSideChooser,
                    label => _selectedRigZoneLabel = label,
                    (key, label) => ResolveRigNavigationKey(key, label),
                    key => UpdateRigSelection(key),
                    key => ConfigureRigInspector(key),
                    (navigationKey, label) => UpdateRigDetailMasks(navigationKey, label),
                    (navigationKey, label) =>
                    {
                        _currentRigDetailKey = navigationKey;
                        // A blank label falls back to the navigation key, so a key "X" with label
                        // "" is stored as label "X".
                        _currentRigDetailLabel = string.IsNullOrWhiteSpace(label) ? navigationKey : label;
                    },
                    (wasInTuningView, navigationKey, label) =>
                    {
                        // Coming from the tuning view, the state becomes "Scoped" and only the
                        // forward target is cleared. Otherwise the state becomes "Detail", the
                        // back target is reset to the rig overview, and the forward target is
                        // cleared.
                        if (wasInTuningView)
                        {
                            _rigTuningState = "Scoped";
                            _rigForwardDetailKey = string.Empty;
                            _rigForwardDetailLabel = string.Empty;
                        }
                        else
                        {
                            _rigTuningState = "Detail";
                            _lastRigDetailKey = "Overview";
                            _lastRigDetailLabel = "Rig overview";
                            _rigForwardDetailKey = string.Empty;
                            _rigForwardDetailLabel = string.Empty;
                        }
                    },
                    ClearD6SelectionPanel,
                    UpdateRigTuningNavigationHint,
                    mode => ShowRigTuningOverlay(mode),
                    out _);
            }
            catch
            {
                // An exception is reported as an unhandled click.
                return false;
            }
        }

        private void SharedPluginRoot_RigZoneRightClicked(object sender, RigZoneInteractionEventArgs e)
        {
            // As with left clicks, hover panels are hidden first.
            HideAllSharedRigHoverInfoPanels();
            EvlerenPluginVisibleSurfaceConsumptionAdapter.TryDispatchVisibleRigZoneEvent(
                e,
                TryHandleSharedPluginRootRigZoneRightClick,
                out _);
        }

        private bool TryHandleSharedPluginRootRigZoneRightClick(RigZoneInteractionEventArgs e)
        {
            // The adapter gets the zone-capture, pulse-staging and queued-text builder callbacks
            // plus the fixed string "SharedRigOverview.RightClick". The adapter's result becomes
            // this method's return value unchanged.
            if (!EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleSharedRigZoneRightClick(
                    e,
                    CaptureLastRigSetupZoneTarget,
                    StageRigTestPulseRequest,
                    BuildRigTestPulseQueuedText,
                    "SharedRigOverview.RightClick",
                    out _))
            {
                return false;
            }

            return true;
        }

        private void SharedPluginRoot_ActiveViewChanged(object sender, EvlerenUiViewChangedEventArgs e)
        {
            try
            {
                if (e?.CurrentView != null)
                {
                    e.CurrentView.ViewId.ToString();
                }
            }
            catch { }
        }

        private void SharedPluginRoot_HostCommandRequested(object sender, EvlerenUiHostCommandRequestedEventArgs e)
        {
            try
            {
                // Each delegate maps to one host command. The FOV recompute and the aspect-detect
                // path both notify the settings UI afterwards. On the aspect path, detection runs
                // before ComputeFov so the computation uses the newly detected aspect. The map
                // buttons are reached by calling their click handlers directly with a fresh
                // RoutedEventArgs.
                EvlerenUiRootCarrierAdapter.TryHandleRootHostCommand(
                    e,
                    ShowRigFovView,
                    delegate
                    {
                        Plugin?.ComputeFov();
                        Plugin?.NotifySettingsUiChanged();
                    },
                    delegate
                    {
                        Plugin?.FovDetectAspectFromCurrentScreen();
                        Plugin?.ComputeFov();
                        Plugin?.NotifySettingsUiChanged();
                    },
                    delegate { FovOpenMapButton_Click(this, new RoutedEventArgs()); },
                    delegate { FovReloadMapButton_Click(this, new RoutedEventArgs()); },
                    delegate { Plugin?.NotifySettingsUiChanged(); },
                    out _);
            }
            catch (Exception ex)
            {
                // When handling throws, the exception message is written to the request's
                // ResultMessage so the requester can see why it failed.
                if (e != null)
                {
                    e.ResultMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Keeps the plugin's rig overview in step with the setup assistant's shared state. The
        /// overview is refreshed on Loaded and whenever the control becomes visible, and then by a
        /// 1.5 second timer that runs only while the control is visible.
        /// </summary>
        private void InstallSetupAssistantMapRefreshHooks()
        {
            try
            {
                _setupAssistantMapRefreshTimer.Interval = TimeSpan.FromSeconds(1.5);
                _setupAssistantMapRefreshTimer.Tick += (s, e) =>
                {
                    try
                    {
                        var stamp = GetSetupAssistantSharedStateStampForPluginOverview();
                        // The timer refreshes only when the shared-state stamp has moved past the
                        // last one recorded. If the stamp is unchanged between ticks, the tick
                        // does nothing.
                        if (stamp <= _setupAssistantLastMapRefreshStampUtc) return;
                        _setupAssistantLastMapRefreshStampUtc = stamp;
                        // The overview install is retried first, so a canvas that was unavailable
                        // earlier gets its overview before the map is applied to it.
                        TryInstallSharedRigOverview();
                        ApplySetupAssistantPhysicalMapToPluginOverview();
                        RefreshPulseVisualIdlePanel();
                    }
                    catch { }
                };

                Loaded += (s, e) =>
                {
                    try
                    {
                        TryInstallSharedRigOverview();
                        ApplySetupAssistantPhysicalMapToPluginOverview();
                        RefreshPulseVisualIdlePanel();
                        // The stamp is recorded after the refresh, so the first timer tick does
                        // not repeat a refresh that already reflects this state.
                        _setupAssistantLastMapRefreshStampUtc = GetSetupAssistantSharedStateStampForPluginOverview();
                        if (!_setupAssistantMapRefreshTimer.IsEnabled)
                            _setupAssistantMapRefreshTimer.Start();
                        // A second pass is queued at DispatcherPriority.Loaded so it runs after
                        // the current Loaded handling. It repeats the install, map and idle-panel
                        // refresh against the settled tree, then records the stamp again.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TryInstallSharedRigOverview();
                            ApplySetupAssistantPhysicalMapToPluginOverview();
                            RefreshPulseVisualIdlePanel();
                            _setupAssistantLastMapRefreshStampUtc = GetSetupAssistantSharedStateStampForPluginOverview();
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                    catch { }
                };

                IsVisibleChanged += (s, e) =>
                {
                    try
                    {
                        // Becoming visible refreshes right away and restarts the timer. Becoming
                        // hidden stops the timer, so no refresh work runs while the control cannot
                        // be seen.
                        if (IsVisible)
                        {
                            TryInstallSharedRigOverview();
                            ApplySetupAssistantPhysicalMapToPluginOverview();
                            RefreshPulseVisualIdlePanel();
                            _setupAssistantLastMapRefreshStampUtc = GetSetupAssistantSharedStateStampForPluginOverview();
                            if (!_setupAssistantMapRefreshTimer.IsEnabled)
                                _setupAssistantMapRefreshTimer.Start();
                        }
                        else if (_setupAssistantMapRefreshTimer.IsEnabled)
                        {
                            _setupAssistantMapRefreshTimer.Stop();
                        }
                    }
                    catch { }
                };
            }
            catch { }
        }

        private void TryInstallSharedRigOverview()
        {
            try
            {
                // Once the shared overview exists, later calls return here. The refresh paths
                // therefore call this freely, and the real install happens at most once per
                // success.
                if (_sharedRigOverview != null) return;
                if (_sharedRigOverviewInstallAttempted && RigOverviewCanvas != null)
                {
                    _sharedRigOverviewInstallAttempted = false;
                }

                _sharedRigOverviewInstallAttempted = true;

                // Without RigOverviewCanvas there is nothing to host the overview, and the field
                // stays null so a later call can try again.
                if (RigOverviewCanvas == null) return;

                if (!EvlerenPluginVisibleSurfaceConsumptionAdapter.TryInstallVisibleOverview(
                        RigOverviewCanvas,
                        EvlerenUiHostProfiles.SimHubPluginFull(),
                        false,
                        "SimHubPluginVisibleRigOverview",
                        "SimHubPlugin",
                        SharedVisibleRigOverview_RigZoneClicked,
                        SharedVisibleRigOverview_RigZoneRightClicked,
                        SharedVisibleRigOverview_ViewRequested,
                        out var overviewControl,
                        out _))
                {
                    return;
                }

                // The returned control is configured once: cursor-following hints, a hover-hint
                // provider built from the plugin's zone text, and a zero top-view offset. Any
                // leftover floating hint is cleared, and the overview then takes on the current
                // FOV mode and setup assistant map.
                _sharedRigOverview = overviewControl;
                _sharedRigOverview.UseCursorFloatingHints = true;
                _sharedRigOverview.RigZoneHoverHintProvider = (RigZoneInteractionEventArgs args) => BuildPluginRigZoneHoverHint(args);
                // Removing the handler before adding it keeps it attached exactly once, even if
                // the same control instance is configured again.
                _sharedRigOverview.FloatingHintVisibilityChanged -= SharedRigOverviewFloatingHintVisibilityChanged;
                _sharedRigOverview.FloatingHintVisibilityChanged += SharedRigOverviewFloatingHintVisibilityChanged;
                _sharedRigOverview.SetTopViewVerticalOffset(0.0);
                _sharedRigOverview.ClearHostFloatingHintImmediate();
                InstallSharedRigOverviewBlankSpaceClickBridge();
                SetSharedRigOverviewFovMode(_rigFovViewVisible);
                ApplySetupAssistantPhysicalMapToPluginOverview();
                ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);
            }
            catch (Exception)
            {
                // An exception during configuration clears the field, so the next refresh starts
                // the install over instead of keeping a half-configured overview.
                _sharedRigOverview = null;
            }
        }

        private void InstallSharedRigOverviewBlankSpaceClickBridge()
        {
            try
            {
                if (_sharedRigOverview == null) return;

                // Same remove-then-add pattern, so the preview handler is never attached twice to
                // one overview.
                _sharedRigOverview.PreviewMouseLeftButtonDown -= SharedVisibleRigOverview_PreviewMouseLeftButtonDown;
                _sharedRigOverview.PreviewMouseLeftButtonDown += SharedVisibleRigOverview_PreviewMouseLeftButtonDown;
            }
            catch { }
        }

        private void SharedVisibleRigOverview_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The click is ignored when another handler already took it, when the FOV view is
                // showing, or when it came from an interactive child. Only a click on blank
                // overview space switches to the full four-corner detail view and marks the event
                // handled so it goes no further.
                if (e == null || e.Handled) return;
                if (_rigFovViewVisible) return;
                if (!IsSharedRigOverviewBlankSpaceClickSource(e.OriginalSource as DependencyObject)) return;

                ShowFullFourCornerDetailView();
                e.Handled = true;
            }
            catch { }
        }

        private bool IsSourceInsideSharedVisibleOverview(DependencyObject source)
        {
            try
            {
                return source != null
                       && _sharedRigOverview != null
                       && IsSourceInsideElement(source, _sharedRigOverview);
            }
            catch
            {
                return false;
            }
        }

        private bool IsSharedVisibleOverviewOwningOverviewSurface()
        {
            try
            {
                // True only when the overview exists and neither the FOV view nor the tuning
                // overlay is visible.
                return _sharedRigOverview != null
                       && !_rigFovViewVisible
                       && !IsRigTuningOverlayVisible();
            }
            catch
            {
                return false;
            }
        }

        private bool IsSenderInsideSharedVisibleOverview(object sender)
        {
            try
            {
                return IsSourceInsideSharedVisibleOverview(sender as DependencyObject);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up from the source and returns true as soon as any ancestor, or the source itself,
        /// is a Button. It returns false at the tree root or on any unexpected error.
        /// </summary>
        private static bool IsSourceInsideButton(DependencyObject source)
        {
            try
            {
                var cursor = source;
                while (cursor != null)
                {
                    if (cursor is Button)
                    {
                        return true;
                    }

                    DependencyObject parent = null;
                    // VisualTreeHelper.GetParent throws for objects that are not a Visual or
                    // Visual3D, such as text content elements. In that case, and when the visual
                    // parent is null, the walk continues through the logical tree.
                    try { parent = VisualTreeHelper.GetParent(cursor); }
                    catch { parent = null; }

                    if (parent == null)
                    {
                        try { parent = LogicalTreeHelper.GetParent(cursor); }
                        catch { parent = null; }
                    }

                    cursor = parent;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A click counts as blank space only if the source lies inside the overview and the upward
        /// walk reaches the overview itself without passing through an interactive control, or
        /// through an element whose name contains SideChooser, FloatingHint or BottomDrawer
        /// (case-insensitive). For example, a click on a plain shape inside the overview with no
        /// such ancestor returns true, while a click inside a Slider's thumb returns false.
        /// </summary>
        private bool IsSharedRigOverviewBlankSpaceClickSource(DependencyObject source)
        {
            try
            {
                if (source == null || _sharedRigOverview == null) return false;
                if (!IsSourceInsideElement(source, _sharedRigOverview)) return false;

                var cursor = source;
                while (cursor != null)
                {
                    if (cursor is Button
                        || cursor is Slider
                        || cursor is TextBox
                        || cursor is ComboBox
                        || cursor is ListBox
                        || cursor is ListBoxItem
                        || cursor is ScrollViewer
                        || cursor is CheckBox
                        || cursor is RadioButton)
                    {
                        return false;
                    }

                    var fe = cursor as FrameworkElement;
                    if (fe != null)
                    {
                        var name = fe.Name ?? string.Empty;
                        if (name.IndexOf("SideChooser", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("FloatingHint", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("BottomDrawer", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return false;
                        }
                    }

                    if (ReferenceEquals(cursor, _sharedRigOverview))
                    {
                        return true;
                    }

                    DependencyObject parent = null;
                    // Same visual-then-logical parent fallback as IsSourceInsideButton, so
                    // non-visual sources can still be walked.
                    try { parent = VisualTreeHelper.GetParent(cursor); }
                    catch { parent = null; }

                    if (parent == null)
                    {
                        try { parent = LogicalTreeHelper.GetParent(cursor); }
                        catch { parent = null; }
                    }

                    cursor = parent;
                }
            }
            catch { }

            return false;
        }

        private void SetSharedRigOverviewFovMode(bool active)
        {
            try
            {
                // The overview field may still be null here; it is passed as is, and the adapter's
                // outcome is discarded.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TrySetVisibleOverviewFovMode(
                    _sharedRigOverview,
                    active,
                    out _);
            }
            catch (Exception) { }
        }

        private void TryWarmSharedRigFovOwnershipHandoff()
        {
            try
            {
                // The handoff-applied flag is exposed through getter/setter lambdas. The adapter
                // also gets the FOV installer, the legacy FOV layer fallback toggle and the root
                // active-view sync as callbacks.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryPrepareVisibleFovOwnership(
                    () => _sharedRigFovOwnershipHandoffApplied,
                    () => _sharedRigFovOwnershipHandoffApplied = true,
                    TryEnsureSharedRigFov,
                    SetLegacyRigFovLayerFallbackActive,
                    TrySyncSharedPluginRootActiveView,
                    out _);
            }
            catch (Exception) { }
        }

        private void TryInstallSharedRigDetail()
        {
            try
            {
                // The D6 selection panel is added to the detail's owned elements only when it
                // exists, so a null is never put in the list.
                var additionalOwnedElements = new List<FrameworkElement>();
                if (RigD6SelectionPanel != null)
                {
                    additionalOwnedElements.Add(RigD6SelectionPanel);
                }

                // The detail control comes back through the setter lambda that assigns
                // _sharedRigDetail, not through detailControl. The two sync callbacks let the
                // adapter align the root view and detail ownership with the current rig state
                // fields.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryPrepareVisibleDetail(
                    () => _sharedRigDetailInstallAttempted,
                    () => _sharedRigDetailInstallAttempted = true,
                    RigTuningOverlay,
                    RigTuningDetailCanvas,
                    additionalOwnedElements,
                    DataContext,
                    EvlerenUiHostProfiles.SimHubPluginFull(),
                    SharedPluginRoot_HostCommandRequested,
                    SharedVisibleRigDetail_ViewRequested,
                    value => _sharedRigDetail = value,
                    TrySyncSharedPluginRootDetailViewForCurrentRigState,
                    TrySyncSharedVisibleRigDetailOwnershipForCurrentRigState,
                    out var detailControl,
                    out var skipReason);
            }
            catch (Exception)
            {
                _sharedRigDetail = null;
            }
        }

        private void SharedVisibleRigDetail_ViewRequested(object sender, EvlerenUiViewRequestEventArgs e)
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleDetailViewRequest(
                    e,
                    delegate
                    {
                        // Returning to the rig view hides the tuning overlay first, then tells the
                        // root that Rig is the active view.
                        HideRigTuningOverlay();
                        TrySyncSharedPluginRootActiveView(EvlerenUiViewId.Rig);
                    },
                    TryRequestSharedPluginRootNavigation,
                    out _);
            }
            catch (Exception) { }
        }

        private void TrySyncSharedPluginRootActiveView(EvlerenUiViewId viewId)
        {
            try
            {
                EvlerenUiRootCarrierAdapter.TrySyncRootActiveView(
                    SharedPluginRoot,
                    viewId,
                    out _);
            }
            catch { }
        }

        private bool TryRequestSharedPluginRootNavigation(EvlerenUiViewId viewId)
        {
            try
            {
                return EvlerenUiRootCarrierAdapter.TryRequestRootNavigateToView(
                    SharedPluginRoot,
                    viewId,
                    out _);
            }
            catch
            {
                return false;
            }
        }

        private void TrySyncSharedPluginRootDetailViewForCurrentRigState()
        {
            try
            {
                // The root's detail view is derived from the legacy fields: FOV visibility, tuning
                // state and the current detail key/label that the zone click handler writes.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TrySyncRootDetailViewFromLegacyState(
                    _rigFovViewVisible,
                    _rigTuningState,
                    _currentRigDetailKey,
                    _currentRigDetailLabel,
                    TrySyncSharedPluginRootActiveView,
                    out _,
                    out _);
            }
            catch { }
        }

        private void TrySyncSharedVisibleRigDetailOwnershipForCurrentRigState()
        {
            try
            {
                // Passes the same legacy state as the root sync, plus the detail control,
                // DataContext and host profile, so detail ownership follows the current rig state.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TrySyncVisibleDetailOwnershipFromLegacyState(
                    _sharedRigDetail,
                    DataContext,
                    EvlerenUiHostProfiles.SimHubPluginFull(),
                    _rigFovViewVisible,
                    _rigTuningState,
                    _currentRigDetailKey,
                    _currentRigDetailLabel,
                    out _,
                    out _);
            }
            catch { }
        }

        private void TryClearSharedVisibleRigDetailOwnershipState()
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryClearVisibleDetailOwnership(
                    _sharedRigDetail,
                    out _);
            }
            catch { }
        }

        private void SetLegacyRigFovLayerFallbackActive(bool active)
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TrySetVisibleFovFallbackLayer(
                    RigFovIntegratedLayer,
                    active,
                    out _);
            }
            catch { }
        }

        private bool TryEnsureSharedRigFov()
        {
            try
            {
                // An existing FOV control means success. Otherwise the flag is set before the
                // install call, so a failed install is not retried and later calls return false.
                if (_sharedRigFov != null) return true;
                if (_sharedRigFovInstallAttempted) return false;
                _sharedRigFovInstallAttempted = true;

                if (!EvlerenPluginVisibleSurfaceConsumptionAdapter.TryInstallVisibleFov(
                        RigOverviewCanvas,
                        DataContext,
                        EvlerenUiHostProfiles.SimHubPluginFull(),
                        SharedPluginRoot_HostCommandRequested,
                        SharedVisibleRigFov_ViewRequested,
                        out var fovControl,
                        out _))
                {
                    return false;
                }

                _sharedRigFov = fovControl;
                return true;
            }
            catch (Exception)
            {
                // An exception clears the field and reports failure, and the flag set above still
                // blocks further attempts.
                _sharedRigFov = null;
                return false;
            }
        }

        private void SharedVisibleRigFov_ViewRequested(object sender, EvlerenUiViewRequestEventArgs e)
        {
            try
            {
                // Leaving the FOV view hides it locally. Other view requests are forwarded to the
                // root's navigation.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleFovViewRequest(
                    e,
                    HideRigFovView,
                    TryRequestSharedPluginRootNavigation,
                    out _);
            }
            catch (Exception) { }
        }


        private void SharedVisibleRigOverview_RigZoneClicked(object sender, RigZoneInteractionEventArgs e)
        {
            // The status hint is reset to its default before the click is handled. Its visibility
            // is re-evaluated afterwards, so it reflects whatever view the click led to.
            ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);
            SharedPluginRoot_RigZoneClicked(sender, e);
            RefreshRigOverviewStatusHintVisibility();
        }

        private void SharedVisibleRigOverview_RigZoneRightClicked(object sender, RigZoneInteractionEventArgs e)
        {
            SharedPluginRoot_RigZoneRightClicked(sender, e);
            // Hover panels are hidden again after the right-click is handled, so none reappear
            // from the hover state that the click handling went through.
            try { HideAllSharedRigHoverInfoPanels(); } catch { }
        }

        private void SharedVisibleRigOverview_ViewRequested(object sender, EvlerenUiViewRequestEventArgs e)
        {
            try
            {
                // From the overview, the FOV view is opened locally and other requests go to the
                // root's navigation.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleOverviewViewRequest(
                    e,
                    ShowRigFovView,
                    TryRequestSharedPluginRootNavigation,
                    out _);
            }
            catch (Exception) { }
        }


        private void StPremiumToastCollapseButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleStPremiumToastExpanded();
        }

        private void StPremiumToastHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisiblePremiumToastHeaderMouseLeftButtonDown(
                    e,
                    ToggleStPremiumToastExpanded,
                    out _);
            }
            catch { }
        }


        private void ToggleStPremiumToastExpanded()
        {
            try
            {
                // The expanded panel target, layer setter and expand setter are passed so the
                // adapter can read the current state and apply the opposite one.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryToggleVisiblePremiumToastExpanded(
                    StPremiumToastExpandedPanelTarget,
                    SetStPremiumToastLayerPreference,
                    SetStPremiumToastExpanded,
                    out _);
            }
            catch { }
        }

        private void SetStPremiumToastExpanded(bool expanded)
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TrySetVisiblePremiumToastExpanded(
                    StPremiumToastExpandedPanelTarget,
                    StPremiumToastCollapseButtonTarget,
                    expanded,
                    out _);
            }
            catch { }
        }

        private void SetStPremiumToastLayerPreference(bool premiumInFront)
        {
            try
            {
                // The toast panel and D6 panel are passed with four fixed numeric values,
                // unchanged on every call, so the adapter decides their stacking from
                // premiumInFront.
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryApplyVisiblePremiumToastLayerPreference(
                    StPremiumToastPanel,
                    RigD6SelectionPanel,
                    premiumInFront,
                    360,
                    250,
                    340,
                    380,
                    out _);
            }
            catch { }
        }

        /// <summary>
        /// Pressing on or hovering over the premium toast brings it to the front. The D6 panel
        /// handlers below do the reverse, so whichever panel the pointer is on stays on top.
        /// </summary>
        private void StPremiumToastPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ApplyLegacyChromePointerLayerPreference(premiumInFront: true);
        }

        private void StPremiumToastPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            ApplyLegacyChromePointerLayerPreference(premiumInFront: true);
        }

        private void RigD6SelectionPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ApplyLegacyChromePointerLayerPreference(premiumInFront: false);
        }

        private void RigD6SelectionPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            ApplyLegacyChromePointerLayerPreference(premiumInFront: false);
        }

        private void ApplyLegacyChromePointerLayerPreference(bool premiumInFront)
        {
            try
            {
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryApplyVisibleChromePointerLayerPreference(
                    premiumInFront,
                    SetStPremiumToastLayerPreference,
                    out _);
            }
            catch { }
        }

        private void ValidateLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation runs only when the DataContext is an EVLERENPlugin, and the settings
                // UI is notified afterwards so bound license fields refresh.
                var plugin = DataContext as EVLERENPlugin;
                if (plugin != null)
                {
                    plugin.ValidateLicenseNow();
                    plugin.NotifySettingsUiChanged();
                }
            }
            catch { }
        }
    }
}
