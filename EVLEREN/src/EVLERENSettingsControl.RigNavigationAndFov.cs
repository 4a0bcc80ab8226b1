/*
 * Wires the settings control's buttons, mouse gestures and FOV inputs to the EVLEREN plugin held
 * in DataContext, and keeps the rig view's navigation state in private fields. That state includes
 * _rigTuningState ("Overview", "Detail", "Scoped" or "Fov"), the current, last and forward detail
 * key and label pairs, _rigFovViewVisible and two right-click gesture flags. Most zone and
 * right-click decisions are delegated to EvlerenPluginVisibleSurfaceConsumptionAdapter, which
 * receives callbacks that read or write these fields. FOV changes follow one order: push inputs to
 * the plugin, run ComputeFov, redraw with UpdateRigFovVisuals, then call NotifySettingsUiChanged.
 * Nearly every handler catches and ignores exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EVLEREN.Core;
using EVLEREN.UI;
using GameReaderCommon;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Opens the plugin's PurchaseUrl through the shell. It returns without doing anything when
        /// DataContext is not an EVLERENPlugin or the URL is blank. UseShellExecute = true makes
        /// the operating system open the URL with its default handler instead of treating it as an
        /// executable path.
        /// </summary>
        private void GetLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is EVLERENPlugin plugin))
                    return;

                string url = plugin.PurchaseUrl;
                if (string.IsNullOrWhiteSpace(url))
                    return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }
        /// <summary>
        /// Loads the same pack resource into both the banner and the header logo, so the two always
        /// show the same image.
        /// </summary>
        private void TryLoadBannerImage()
        {
            TryLoadResourceInto(BannerImage, "pack://application:,,,/EVLEREN;component/Resources/MCP4SHlogo.jpg");
            TryLoadResourceInto(HeaderLogoImage, "pack://application:,,,/EVLEREN;component/Resources/MCP4SHlogo.jpg");
        }

        /// <summary>
        /// Runs the parameterless constructor first and then assigns the plugin as DataContext, so
        /// Plugin resolves to this instance in the calls that follow. The FOV is computed once at
        /// construction so that the FOV visuals and the camera button reflect the stored settings
        /// before the user opens that view. A failure there is ignored so construction still
        /// completes.
        /// </summary>
        public EVLERENSettingsControl(EVLERENPlugin plugin) : this()
        {
            DataContext = plugin;
            SyncD7BoundGroupsFromPlugin();
            ApplyD6PrototypeVisuals();

            try
            {
                plugin?.ComputeFov();
                UpdateRigFovVisuals();
                UpdateRigFovCameraButtonVisibility();
            }
            catch { }
        }

        /// <summary>
        /// Returns null whenever DataContext is not an EVLERENPlugin, which is why every handler
        /// reaches the plugin through ?.
        /// </summary>
        private EVLERENPlugin Plugin => DataContext as EVLERENPlugin;

        /// <summary>
        /// The plugin resets its settings first, and the local rig visuals are then rebuilt from
        /// those settings. The stored display values are cleared before
        /// RefreshD7RigViewFromSettings(true) so that per-lane values from before the reset are not
        /// carried into the refreshed view.
        /// </summary>
        private void ResetCurrentGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Plugin?.ResetCurrentGameToDefaults();
                ResetD7LocalOnlyVisualLanesToNeutral();
                _rigD7StoredDisplayValues.Clear();
                RefreshD7RigViewFromSettings(true);
                RefreshD7ProfileStripBindings();
            }
            catch { }
        }

        /// <summary>
        /// Same sequence as the single-game reset. Only the plugin call differs, and it resets
        /// every game's settings.
        /// </summary>
        private void ResetAllGamesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Plugin?.ResetAllGamesToDefaults();
                ResetD7LocalOnlyVisualLanesToNeutral();
                _rigD7StoredDisplayValues.Clear();
                RefreshD7RigViewFromSettings(true);
                RefreshD7ProfileStripBindings();
            }
            catch { }
        }

        /// <summary>
        /// Rejects the whole composed text if any character is not a digit. For example, "42"
        /// passes, while "4.2", "-4" and " " are blocked at the first non-digit, so the box accepts
        /// only non-negative whole numbers typed in.
        /// </summary>
        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
            e.Handled = false;
        }

        /// <summary>
        /// Scrolls the outer viewer by the raw wheel delta. Delta is positive when the wheel turns
        /// away from the user, so subtracting it scrolls up; for example, an offset of 300 with one
        /// notch of +120 becomes 180. Marking the event handled stops inner controls from also
        /// scrolling on the same wheel movement.
        /// </summary>
        private void RootScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }
        /// <summary>
        /// ComputeFov must run before UpdateRigFovVisuals so that the redraw reads the new result.
        /// The notify call comes last so listeners see the finished values.
        /// </summary>
        private void FovComputeButton_Click(object sender, RoutedEventArgs e)
        {
            Plugin?.ComputeFov();
            UpdateRigFovVisuals();
            Plugin?.NotifySettingsUiChanged();
        }

        /// <summary>
        /// The aspect ratio is read from the current screen before recomputing, so the new FOV uses
        /// the detected ratio.
        /// </summary>
        private void FovDetectAspectButton_Click(object sender, RoutedEventArgs e)
        {
            Plugin?.FovDetectAspectFromCurrentScreen();
            Plugin?.ComputeFov();
            UpdateRigFovVisuals();
            Plugin?.NotifySettingsUiChanged();
        }

        /// <summary>
        /// Opens the FOV game mapping file with the shell's default handler. If the file does not
        /// exist, its folder is created and the file is seeded with comment lines describing the
        /// key and value format. An existing file is never overwritten, and a blank path from the
        /// plugin stops the handler.
        /// </summary>
        private void FovOpenMapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = Plugin?.GetFovGameMapPath();
                if (string.IsNullOrWhiteSpace(path))
                    return;

                string folder = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                if (!File.Exists(path))
                {
                    string header =
                        "; EVLEREN FOV game mapping\n" +
                        "; Key = SimHub Game ID\n" +
                        "; Value = HFOV | VFOV | CALIBRATE | OTHER\n";
                    File.WriteAllText(path, header + "\n");
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// The map is reloaded before ComputeFov so that the recomputed FOV uses the reloaded game
        /// mapping.
        /// </summary>
        private void FovReloadMapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Plugin?.ReloadFovGameMap();
                Plugin?.ComputeFov();
                UpdateRigFovVisuals();
                Plugin?.NotifySettingsUiChanged();
            }
            catch { }
        }

        /// <summary>
        /// Puts the rig view back to its starting point. State, current and last detail all become
        /// "Overview", and the forward detail pair is emptied. Every transient surface (hover info,
        /// side chooser, FOV view) is hidden before the navigation hint is recomputed from that
        /// state.
        /// </summary>
        private void InitializeRigViewSelection()
        {
            try
            {
                SetRigSelection(
                    "Rig overview",
                    "Click a shaker zone or control object to tune the matching EVLEREN effect.",
                    "Suspension, tyres, brakes, engine, clutch, gearbox and road feel",
                    "Use the rig view for everyday tuning. Advanced systems live in the drawer below.");
                _rigTuningState = "Overview";
                _lastRigDetailKey = "Overview";
                _lastRigDetailLabel = "Rig overview";
                _currentRigDetailKey = "Overview";
                _currentRigDetailLabel = "Rig overview";
                _rigForwardDetailKey = string.Empty;
                _rigForwardDetailLabel = string.Empty;
                ConfigureRigInspector("Overview");
                UpdateRigDetailMasks("Overview", string.Empty);
                HideRigDetailHoverInfo();
                HideRigOverviewSideChooser();
                HideRigFovView();
                UpdateRigAdditionalShakerZonesVisibility();
                ApplyD6PrototypeVisuals();
                ClearD6SelectionPanel();
                UpdateRigTuningNavigationHint();
            }
            catch { }
        }

        /// <summary>
        /// The zone key comes from the button's Tag, and buttons without a non-blank string Tag are
        /// ignored. The adapter decides what the click does and calls back into this control for
        /// each step.
        /// </summary>
        private void RigZoneButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Button button) || !(button.Tag is string rawKey) || string.IsNullOrWhiteSpace(rawKey))
                    return;

                string handleOutcome;
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleLegacyRigZoneButtonClick(
                    rawKey,
                    GetButtonToolTipText(button),
                    IsD6PrototypeTag(rawKey),
                    IsRigTuningOverlayVisibleForNavigationEntry,
                    () => _rigChooserClickInProgress,
                    () => TryShowRigOverviewSideChooser(button, rawKey),
                    () => { e.Handled = true; },
                    HideRigOverviewSideChooser,
                    label => _selectedRigZoneLabel = label,
                    ResolveRigNavigationKey,
                    () => SelectRigButton(button),
                    UpdateRigSelection,
                    ConfigureRigInspector,
                    UpdateRigDetailMasks,
                    (navigationKey, label) =>
                    {
                        // A blank label falls back to the navigation key, so the current label is
                        // never empty when a key is set.
                        _currentRigDetailKey = navigationKey;
                        _currentRigDetailLabel = string.IsNullOrWhiteSpace(label) ? navigationKey : label;
                    },
                    (wasInTuningView, rawOutcomeKey, navigationKey, label) =>
                    {
                        // When the tuning overlay was already showing, the click narrows the view
                        // ("Scoped") and keeps the last detail key, so a later back step can still
                        // return to it. Otherwise the click opens a new detail and records the raw
                        // key as the last detail. Both branches drop the forward history.
                        if (wasInTuningView)
                        {
                            _rigTuningState = "Scoped";
                            _rigForwardDetailKey = string.Empty;
                            _rigForwardDetailLabel = string.Empty;
                        }
                        else
                        {
                            _rigTuningState = "Detail";
                            _lastRigDetailKey = rawOutcomeKey;
                            _lastRigDetailLabel = string.IsNullOrWhiteSpace(label) ? navigationKey : label;
                            _rigForwardDetailKey = string.Empty;
                            _rigForwardDetailLabel = string.Empty;
                        }
                    },
                    ClearD6SelectionPanel,
                    UpdateRigTuningNavigationHint,
                    ShowRigTuningOverlay,
                    out handleOutcome);
            }
            catch { }
        }

        /// <summary>
        /// Thin wrapper so the adapter's key resolution can be passed as a method-group delegate.
        /// </summary>
        private string ResolveRigNavigationKey(string key, string label)
        {
            return EvlerenPluginVisibleSurfaceConsumptionAdapter.ResolveVisibleRigNavigationKey(key, label);
        }

        /// <summary>
        /// Installs the three preview handlers on the whole control, so right-clicks anywhere
        /// inside it reach HandleRigGlobalRightClickEvent before child controls see them.
        /// </summary>
        private void InstallRigGlobalRightClickHandlers()
        {
            try
            {
                string installOutcome;
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryInstallVisibleGlobalRightClickHandlers(
                    this,
                    RigGlobal_PreviewMouseRightButtonDown,
                    RigGlobal_PreviewMouseRightButtonUp,
                    RigGlobal_PreviewMouseUp,
                    out installOutcome);
            }
            catch { }
        }

        private void RigGlobal_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            HandleRigGlobalRightClickEvent(e, true);
        }

        private void RigGlobal_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            HandleRigGlobalRightClickEvent(e, false);
        }

        /// <summary>
        /// PreviewMouseUp fires for every button, so only right-button releases are forwarded, and
        /// they are treated as a release (isButtonDown false).
        /// </summary>
        private void RigGlobal_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e != null && e.ChangedButton == MouseButton.Right)
                    HandleRigGlobalRightClickEvent(e, false);
            }
            catch { }
        }

        /// <summary>
        /// A right-click inside the shared overview, or inside RigOverviewCanvas while the shared
        /// overview owns that surface, clears both gesture flags, the floating hint and the hover
        /// info, then returns without marking the event handled, leaving it to the shared overview.
        /// All other right-clicks go to the adapter together with the shared "handled until
        /// release" flag.
        /// </summary>
        private void HandleRigGlobalRightClickEvent(MouseButtonEventArgs e, bool isButtonDown)
        {
            try
            {
                DependencyObject source = e?.OriginalSource as DependencyObject;

                if (IsSharedVisibleOverviewOwningOverviewSurface() &&
                    (IsSourceInsideSharedVisibleOverview(source) ||
                     (RigOverviewCanvas != null && IsSourceInsideElement(source, RigOverviewCanvas))))
                {
                    _rigRightClickHandledUntilRelease = false;
                    _rigRightClickResetQueued = false;
                    ClearRigFloatingNavHintImmediate();
                    HideRigDetailHoverInfo();
                    return;
                }

                string eventOutcome;
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleGlobalRightClickEvent(
                    e,
                    isButtonDown,
                    IsSourceInsideRigSurface,
                    TryShowRigSetupZoneRightClickHint,
                    () => _rigRightClickHandledUntilRelease,
                    value => _rigRightClickHandledUntilRelease = value,
                    ScheduleRigRightClickGestureReset,
                    HandleRigRightClickBackOrClear,
                    out eventOutcome);
            }
            catch { }
        }

        /// <summary>
        /// The adapter receives the Dispatcher and both flag setters for the queued reset. If
        /// scheduling throws, both flags are cleared at once so that a leftover "handled until
        /// release" value cannot suppress later right-clicks.
        /// </summary>
        private void ScheduleRigRightClickGestureReset()
        {
            try
            {
                string scheduleOutcome;
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryScheduleVisibleRightClickGestureReset(
                    this.Dispatcher,
                    () => _rigRightClickResetQueued,
                    value => _rigRightClickResetQueued = value,
                    value => _rigRightClickHandledUntilRelease = value,
                    out scheduleOutcome);
            }
            catch
            {
                _rigRightClickHandledUntilRelease = false;
                _rigRightClickResetQueued = false;
            }
        }

        /// <summary>
        /// Returns the adapter's handled result, or false when the adapter throws.
        /// </summary>
        private bool TryHandleRigRightClickOnce(MouseButtonEventArgs e)
        {
            try
            {
                bool handled;
                string onceOutcome;
                EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHandleVisibleRightClickOnce(
                    e,
                    () => _rigRightClickHandledUntilRelease,
                    value => _rigRightClickHandledUntilRelease = value,
                    HandleRigRightClickBackOrClear,
                    out handled,
                    out onceOutcome);

                return handled;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True when the source lies within the overview canvas, the tuning overlay or the detail
        /// canvas, checked in that order. A null source, or an element that is null, makes that
        /// check fail.
        /// </summary>
        private bool IsSourceInsideRigSurface(DependencyObject source)
        {
            try
            {
                if (source == null)
                    return false;

                if (RigOverviewCanvas != null && IsSourceInsideElement(source, RigOverviewCanvas))
                    return true;

                if (RigTuningOverlay != null && IsSourceInsideElement(source, RigTuningOverlay))
                    return true;

                if (RigTuningDetailCanvas != null && IsSourceInsideElement(source, RigTuningDetailCanvas))
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// While the FOV view is open, any left click on the canvas only closes it. Otherwise only
        /// clicks on the bare canvas itself (OriginalSource == sender) open the full four-corner
        /// detail; clicks on child buttons are left to their own handlers.
        /// </summary>
        private void RigOverviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_rigFovViewVisible)
                {
                    HideRigFovView();
                    e.Handled = true;
                    return;
                }
                if (e.OriginalSource != sender)
                    return;

                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();
                // Sets both last and current detail to "Overview" under the "Detail" state, so
                // back navigation from this overlay returns to the overview.
                _rigTuningState = "Detail";
                _lastRigDetailKey = "Overview";
                _lastRigDetailLabel = "Full 4-corner detail";
                _currentRigDetailKey = "Overview";
                _currentRigDetailLabel = "Full 4-corner detail";
                _rigForwardDetailKey = string.Empty;
                _rigForwardDetailLabel = string.Empty;
                UpdateRigSelection("Overview");
                ConfigureRigInspector("Overview");
                UpdateRigDetailMasks("Overview", string.Empty);
                ClearD6SelectionPanel();
                UpdateRigTuningNavigationHint();
                ShowRigTuningOverlay("detail");
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Checked in priority order: a setup-zone hint wins and sets the "handled until release"
        /// flag so the matching button-up is not treated as a second right-click; next an open FOV
        /// view is closed; otherwise the chooser and hover info are hidden. The event is marked
        /// handled in every branch.
        /// </summary>
        private void RigOverviewCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (TryShowRigSetupZoneRightClickHint(e))
                {
                    _rigRightClickHandledUntilRelease = true;
                    e.Handled = true;
                    return;
                }

                if (_rigFovViewVisible)
                {
                    HideRigFovView();
                    e.Handled = true;
                    return;
                }

                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();
                e.Handled = true;
            }
            catch { }
        }

        private void RigFovCameraButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowRigFovView();
                e.Handled = true;
            }
            catch { }
        }

        private void RigFovBackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HideRigFovView();
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Marks left clicks on the layer's own background as handled so they stop bubbling.
        /// RigOverviewCanvas_MouseLeftButtonDown, for one, closes the FOV view on any left click
        /// while the view is visible.
        /// </summary>
        private void RigFovLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.OriginalSource == sender)
                    e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// A right-click on the FOV layer acts as a back step while the view is visible; otherwise
        /// the event passes on untouched.
        /// </summary>
        private void RigFovLayer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_rigFovViewVisible)
                {
                    HideRigFovView();
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Other rig surfaces are hidden first so that only the FOV view is showing, then the state
        /// switches to "Fov". The shared FOV view is used when TryEnsureSharedRigFov succeeds;
        /// otherwise the legacy layer is enabled. Inputs are pushed to the plugin before ComputeFov
        /// so that the first drawing uses the values currently in the boxes. If anything throws,
        /// the shared view is hidden and the legacy layer is forced on.
        /// </summary>
        private void ShowRigFovView()
        {
            try
            {
                HideRigOverviewSideChooser();
                HideRigDetailHoverInfo();
                HideRigTuningOverlayImmediate();
                _rigFovViewVisible = true;
                _rigTuningState = "Fov";
                RefreshRigOverviewStatusHintVisibility();
                _currentRigDetailKey = "Fov";
                _currentRigDetailLabel = "FOV Advisor";

                SetRigOverviewTopViewObjectsVisibleForFov(false);
                UpdatePulseVisualPanelVisibilityForRigMode();
                SetSharedRigOverviewFovMode(true);
                TrySyncSharedPluginRootActiveView(EvlerenUiViewId.RigFov);
                bool sharedFovShown = TryEnsureSharedRigFov();
                if (sharedFovShown)
                {
                    string fovShowOutcome;
                    sharedFovShown = EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.TryShowVisibleFov(
                        _sharedRigFov,
                        this.DataContext,
                        EVLEREN.UI.EvlerenUiHostProfiles.SimHubPluginFull(),
                        SetLegacyRigFovLayerFallbackActive,
                        out fovShowOutcome);
                }
                else
                {
                    SetLegacyRigFovLayerFallbackActive(true);
                }

                UpdateRigFovCameraButtonVisibility();
                UpdateRigAdditionalShakerZonesVisibility();
                RefreshRigOverviewStatusHintVisibility();
                SyncRigFovInputsToPlugin();
                Plugin?.ComputeFov();
                UpdateRigFovVisuals();
                if (sharedFovShown && _sharedRigFov != null)
                    _sharedRigFov.RefreshVisuals();
                Plugin?.NotifySettingsUiChanged();
                UpdateRigTuningNavigationHint();
            }
            catch
            {
                string fovHideOutcome;
                EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHideVisibleFov(
                    _sharedRigFov,
                    SetLegacyRigFovLayerFallbackActive,
                    out fovHideOutcome);
                SetLegacyRigFovLayerFallbackActive(true);
            }
        }

        private void HideRigFovView()
        {
            try
            {
                // The flag is cleared first so that the FOV input handlers, which check it, stop
                // syncing while the view is torn down.
                _rigFovViewVisible = false;
                string fovHideOutcome;
                EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHideVisibleFov(
                    _sharedRigFov,
                    SetLegacyRigFovLayerFallbackActive,
                    out fovHideOutcome);
                SetRigOverviewTopViewObjectsVisibleForFov(true);
                UpdatePulseVisualPanelVisibilityForRigMode();
                SetSharedRigOverviewFovMode(false);
                TrySyncSharedPluginRootActiveView(EvlerenUiViewId.RigOverview);
                // The state is returned to "Overview" only if it is still "Fov", so a state that
                // another handler set in the meantime is kept.
                if (string.Equals(_rigTuningState, "Fov", StringComparison.OrdinalIgnoreCase))
                {
                    _rigTuningState = "Overview";
                    RefreshRigOverviewStatusHintVisibility();
                    ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);
                    _currentRigDetailKey = "Overview";
                    _currentRigDetailLabel = "Rig overview";
                }
                UpdateRigTuningNavigationHint();
                UpdateRigFovCameraButtonVisibility();
                UpdateRigAdditionalShakerZonesVisibility();
            }
            catch { }
        }

        /// <summary>
        /// Hides the tuning overlay without a transition, passing its scale and translate
        /// transforms to the adapter. It then clears shared detail ownership so the camera button
        /// and shaker zones are re-evaluated against an empty overlay.
        /// </summary>
        private void HideRigTuningOverlayImmediate()
        {
            try
            {
                string immediateOutcome;
                EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.TryHideVisibleDetailOverlayImmediate(
                    RigTuningOverlay,
                    RigTuningOverlayScale,
                    RigTuningOverlayTranslate,
                    out immediateOutcome);

                TryClearSharedVisibleRigDetailOwnershipState();
                UpdateRigFovCameraButtonVisibility();
                UpdateRigAdditionalShakerZonesVisibility();
            }
            catch { }
        }

        /// <summary>
        /// Hiding records each collapsed child's previous Visibility, and showing restores those
        /// values and empties the record. The ContainsKey check keeps the first recorded value, so
        /// hiding twice does not overwrite the stored state with Collapsed. FOV layers, shared
        /// views, the camera button, the chooser, the nav hint, the toast, the D6 panel and any
        /// child named RigFov* or RigD6* are never touched.
        /// </summary>
        private void SetRigOverviewTopViewObjectsVisibleForFov(bool visible)
        {
            try
            {
                if (RigOverviewCanvas == null)
                    return;

                if (visible)
                {
                    foreach (KeyValuePair<UIElement, Visibility> pair in _rigFovTopViewOriginalVisibility)
                    {
                        try
                        {
                            if (pair.Key != null)
                                pair.Key.Visibility = pair.Value;
                        }
                        catch { }
                    }

                    _rigFovTopViewOriginalVisibility.Clear();
                    return;
                }

                foreach (UIElement child in RigOverviewCanvas.Children)
                {
                    try
                    {
                        if (child == null)
                            continue;

                        if (object.ReferenceEquals(child, RigFovIntegratedLayer))
                            continue;

                        if (object.ReferenceEquals(child, _sharedRigFov))
                            continue;

                        if (object.ReferenceEquals(child, _sharedRigOverview))
                            continue;

                        if (object.ReferenceEquals(child, RigFovCameraButton))
                            continue;

                        if (object.ReferenceEquals(child, RigOverviewSideChooser))
                            continue;

                        if (object.ReferenceEquals(child, RigFloatingNavHint))
                            continue;

                        if (object.ReferenceEquals(child, StPremiumToastPanel))
                            continue;

                        if (object.ReferenceEquals(child, RigD6SelectionPanel))
                            continue;

                        string childName = (child as FrameworkElement)?.Name ?? string.Empty;
                        if (childName.StartsWith("RigFov", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (childName.StartsWith("RigD6", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Only children recognised as top-view or shaker elements are collapsed;
                        // every other child keeps its visibility.
                        if (!(IsRigOverviewTopViewElement(child) || IsRigFovOverviewShakerElement(child)))
                            continue;

                        if (!_rigFovTopViewOriginalVisibility.ContainsKey(child))
                            _rigFovTopViewOriginalVisibility[child] = child.Visibility;

                        child.Visibility = Visibility.Collapsed;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// An element counts as top view if its name contains "Top" in any case, or if its bounding
        /// box overlaps the fixed canvas rectangle from x 45 to 600 and y 15 to 265, with both
        /// edges inclusive. Example: Left 20, width 40 gives right 60, so x overlaps; Top 300 is
        /// above 265, so the result is false.
        /// </summary>
        private bool IsRigOverviewTopViewElement(UIElement element)
        {
            try
            {
                FrameworkElement fe = element as FrameworkElement;
                if (fe == null)
                    return false;

                string name = fe.Name ?? string.Empty;
                if (name.IndexOf("Top", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                double left = Canvas.GetLeft(fe);
                double top = Canvas.GetTop(fe);
                // Actual size is used once layout has given the element more than one unit; before
                // that the declared Width or Height is used. NaN or non-positive sizes are treated
                // as 0, which reduces the box to a point.
                double width = fe.ActualWidth > 1 ? fe.ActualWidth : fe.Width;
                double height = fe.ActualHeight > 1 ? fe.ActualHeight : fe.Height;

                // Canvas.GetLeft and Canvas.GetTop return NaN when the property is unset, so
                // elements without explicit canvas coordinates are never matched by position.
                if (double.IsNaN(left) || double.IsNaN(top))
                    return false;
                if (double.IsNaN(width) || width <= 0)
                    width = 0;
                if (double.IsNaN(height) || height <= 0)
                    height = 0;

                double right = left + width;
                double bottom = top + height;

                bool inTopViewXRange = right >= 45 && left <= 600;
                bool inTopViewYRange = bottom >= 15 && top <= 265;

                if (inTopViewXRange && inTopViewYRange)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Tests run in order and the first match decides: the additional-zones panel is true,
        /// RigFov* is false, RigHitGold* is true, RigD6* is false. Then a keyword search runs over
        /// the name, Tag and tooltip, and last a Border brush check. Because the RigFov and RigD6
        /// checks come before the keyword search, those elements stay excluded even if their text
        /// contains "shaker".
        /// </summary>
        private bool IsRigFovOverviewShakerElement(UIElement element)
        {
            try
            {
                FrameworkElement fe = element as FrameworkElement;
                if (fe == null)
                    return false;

                if (object.ReferenceEquals(element, RigAdditionalShakerZones))
                    return true;

                string name = fe.Name ?? string.Empty;
                if (name.StartsWith("RigFov", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (name.StartsWith("RigHitGold", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (name.StartsWith("RigD6", StringComparison.OrdinalIgnoreCase))
                    return false;

                string zoneTag = fe.Tag as string ?? string.Empty;
                string zoneLabel = string.Empty;
                Button zoneButton = fe as Button;
                if (zoneButton != null)
                    zoneLabel = GetButtonToolTipText(zoneButton);
                else if (fe.ToolTip != null)
                    zoneLabel = fe.ToolTip.ToString();

                // The name, Tag and tooltip are joined and lowercased, and matching is by
                // substring. Example: a button named "ZoneA" with Tag "rear_pad" gives "zonea
                // rear_pad ..." and matches "pad".
                string marker = (name + " " + zoneTag + " " + zoneLabel).ToLowerInvariant();
                if (marker.Contains("shaker") ||
                    marker.Contains("pad") ||
                    marker.Contains("output") ||
                    marker.Contains("backrest") ||
                    marker.Contains("underseat") ||
                    marker.Contains("under-seat") ||
                    marker.Contains("seatbase") ||
                    marker.Contains("seat base") ||
                    marker.Contains("pedalplate") ||
                    marker.Contains("pedal-plate") ||
                    marker.Contains("pedal plate"))
                    return true;

                Border border = element as Border;
                if (border != null)
                {
                    if (IsRigGoldBrush(border.Background) || IsRigGoldBrush(border.BorderBrush))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Matches only a SolidColorBrush whose colour is fully opaque and equals one of four exact
        /// RGB triples. A null brush, gradients and semi-transparent variants return false.
        /// </summary>
        private static bool IsRigGoldBrush(Brush brush)
        {
            try
            {
                SolidColorBrush solid = brush as SolidColorBrush;
                if (solid == null)
                    return false;

                Color c = solid.Color;
                return c.A == 255 &&
                       ((c.R == 110 && c.G == 96 && c.B == 63) ||
                        (c.R == 148 && c.G == 128 && c.B == 77) ||
                        (c.R == 124 && c.G == 112 && c.B == 75) ||
                        (c.R == 184 && c.G == 155 && c.B == 85));
            }
            catch { return false; }
        }

        /// <summary>
        /// Ignored while the FOV view is hidden and while the triple diagonal is being written from
        /// code. Writing that box raises TextChanged, which would otherwise come back here. Each
        /// keystroke pushes the inputs to the plugin and hands the redraw to
        /// BeginInvokeRigFovVisualUpdate instead of the ComputeFov and UpdateRigFovVisuals pair
        /// used on commit.
        /// </summary>
        private void FovIntegratedTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!_rigFovViewVisible || _rigFovSyncingSecondaryDiagonalFromDefault)
                    return;

                SyncRigFovInputsToPlugin();

                if (sender == RigFovDiagonalInchesTextBox)
                    SyncRigFovTripleDiagonalToDefault();

                BeginInvokeRigFovVisualUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Unlike the per-keystroke handlers, this one runs the full compute, redraw and notify
        /// sequence and does not require the FOV view to be visible. The distance box is normalised
        /// only when it is the sender.
        /// </summary>
        private void FovIntegratedSettingChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SyncRigFovInputsToPlugin();
                if (sender == RigFovDistanceCmTextBox)
                    NormalizeRigFovDistanceTextBox();
                if (sender == RigFovDiagonalInchesTextBox)
                    SyncRigFovTripleDiagonalToDefault();
                Plugin?.ComputeFov();
                UpdateRigFovVisuals();
                Plugin?.NotifySettingsUiChanged();
            }
            catch { }
        }

        /// <summary>
        /// Copies the main screen diagonal into the triple-screen diagonal, clamped to 10 to 80
        /// inches. Example: an input of 95 becomes 80 in both the plugin and the text box. The
        /// plugin gets the unrounded value, but the text uses format "0", so 27.6 is shown as "28".
        /// </summary>
        private void SyncRigFovTripleDiagonalToDefault()
        {
            try
            {
                if (_rigFovSyncingSecondaryDiagonalFromDefault)
                    return;

                EVLERENPlugin plugin = Plugin;
                if (plugin == null || RigFovDiagonalInchesTextBox == null || RigFovTripleDiagonalInchesTextBox == null)
                    return;

                double diagonal = ReadFovVisualDouble(RigFovDiagonalInchesTextBox, plugin.FovDiagonalInches, 10, 80);
                diagonal = ClampDouble(diagonal, 10, 80);

                // The guard is set before the plugin value and the text are written, so the
                // TextChanged raised by the write is ignored. The finally block clears it even if
                // a step throws.
                _rigFovSyncingSecondaryDiagonalFromDefault = true;
                plugin.FovTripleDiagonalInches = diagonal;

                string text = diagonal.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
                // Text is written only when it differs, which avoids raising TextChanged for a
                // value that is already shown.
                if (!string.Equals(RigFovTripleDiagonalInchesTextBox.Text, text, StringComparison.Ordinal))
                    RigFovTripleDiagonalInchesTextBox.Text = text;
            }
            catch { }
            finally
            {
                _rigFovSyncingSecondaryDiagonalFromDefault = false;
            }
        }

        /// <summary>
        /// Combo box changes are synced only while the FOV view is visible, and they share the
        /// deferred redraw path with text edits.
        /// </summary>
        private void FovIntegratedSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!_rigFovViewVisible)
                    return;

                SyncRigFovInputsToPlugin();
                BeginInvokeRigFovVisualUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Slider moves follow the same rule: nothing happens while the FOV view is hidden.
        /// </summary>
        private void FovIntegratedSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (!_rigFovViewVisible)
                    return;

                SyncRigFovInputsToPlugin();
                BeginInvokeRigFovVisualUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Installs the four FOV input handlers on RigFovInputSurface once. The installed flag is
        /// set only when the adapter reports success, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private void InstallRigFovInputSurfaceCarrierHandlers()
        {
            try
            {
                if (_rigFovInputSurfaceCarrierHandlersInstalled)
                    return;

                string inputOutcome;
                if (EVLEREN.UI.RigFovInputSurfaceInteractionAdapter.TryInstallInputHandlers(
                        RigFovInputSurface,
                        FovIntegratedTextChanged,
                        FovIntegratedSettingChanged,
                        FovIntegratedSelectionChanged,
                        FovIntegratedSliderChanged,
                        out inputOutcome))
                {
                    _rigFovInputSurfaceCarrierHandlersInstalled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Installs the wheel handlers on the input surface and eye marker once the control has
        /// loaded, or immediately if it already has. The delegate is declared before assignment so
        /// that the lambda can unsubscribe itself after its first run, which stops later Loaded
        /// events from installing it again. When it is called directly, the unsubscribe has no
        /// effect.
        /// </summary>
        private void InstallRigFovMouseWheelHandlers()
        {
            RoutedEventHandler attachLoaded = null;
            try
            {
                attachLoaded = (s, e) =>
                {
                    try
                    {
                        string wheelOutcome;
                        EVLEREN.UI.RigFovInputSurfaceInteractionAdapter.TryInstallWheelHandlers(
                            RigFovInputSurface,
                            RigFovEyeMarker,
                            FovIntegratedInput_PreviewMouseWheel,
                            out wheelOutcome);
                    }
                    catch { }

                    try
                    {
                        this.Loaded -= attachLoaded;
                    }
                    catch { }
                };

                if (this.IsLoaded)
                    attachLoaded(this, new RoutedEventArgs());
                else
                    this.Loaded += attachLoaded;
            }
            catch { }
        }
    }
}
