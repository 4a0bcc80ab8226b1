/*
 * Holds the state and helpers for part of the EVLEREN WPF settings control: the rig selection
 * fields, the pulse visual panel, the rig overview status hint and host shutdown cleanup. The
 * constructor builds the visual tree and then installs every handler, timer and initial view
 * state. The pulse panel's text comes from BuildPulseVisualMappingSummary, which merges the newest
 * Setup Assistant mapping CSV with enabled live SimHub EffectMap outputs. The last zone and route
 * it stores while pulsing stay as idle text after the pulse ends. PrepareForHostShutdown stops
 * every timer and releases mouse capture so nothing touches disposed controls.
 */
using GameReaderCommon;
using EVLEREN.Core;
using EVLEREN.Core.Setup;
using Newtonsoft.Json;
using SimHub.Plugins;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace EVLEREN
{
    public partial class EVLERENSettingsControl : System.Windows.Controls.UserControl
    {
        // Shared EVLEREN.UI panel controls.
        private StackPanel RigD7AdvancedContentPanel => RigSelectedHandlePanel?.AdvancedContentPanelTarget;

        /// <summary>
        /// Like the property above, these resolve through RigSelectedHandlePanel with a
        /// null-conditional, so each returns null until that panel exists; callers must null-check
        /// before touching them.
        /// </summary>
        private TextBlock RigD7AdvancedEmptyText => RigSelectedHandlePanel?.AdvancedEmptyTextTarget;

        private DockPanel RigD7AdvancedRow1 => RigSelectedHandlePanel?.AdvancedRow1Target;

        private TextBlock RigD7AdvancedLabel1 => RigSelectedHandlePanel?.AdvancedLabel1Target;

        private TextBox RigD7AdvancedValue1 => RigSelectedHandlePanel?.AdvancedValue1Target;

        private Slider RigD7AdvancedSlider1 => RigSelectedHandlePanel?.AdvancedSlider1Target;

        private TextBlock RigD7AdvancedHint1 => RigSelectedHandlePanel?.AdvancedHint1Target;

        private DockPanel RigD7AdvancedRow2 => RigSelectedHandlePanel?.AdvancedRow2Target;

        private TextBlock RigD7AdvancedLabel2 => RigSelectedHandlePanel?.AdvancedLabel2Target;

        private TextBox RigD7AdvancedValue2 => RigSelectedHandlePanel?.AdvancedValue2Target;

        private Slider RigD7AdvancedSlider2 => RigSelectedHandlePanel?.AdvancedSlider2Target;

        private TextBlock RigD7AdvancedHint2 => RigSelectedHandlePanel?.AdvancedHint2Target;

        private DockPanel RigD7AdvancedRow3 => RigSelectedHandlePanel?.AdvancedRow3Target;

        private TextBlock RigD7AdvancedLabel3 => RigSelectedHandlePanel?.AdvancedLabel3Target;

        private TextBox RigD7AdvancedValue3 => RigSelectedHandlePanel?.AdvancedValue3Target;

        private Slider RigD7AdvancedSlider3 => RigSelectedHandlePanel?.AdvancedSlider3Target;

        private TextBlock RigD7AdvancedHint3 => RigSelectedHandlePanel?.AdvancedHint3Target;

        private DockPanel RigD7AdvancedRow4 => RigSelectedHandlePanel?.AdvancedRow4Target;

        private TextBlock RigD7AdvancedLabel4 => RigSelectedHandlePanel?.AdvancedLabel4Target;

        private TextBox RigD7AdvancedValue4 => RigSelectedHandlePanel?.AdvancedValue4Target;

        private Slider RigD7AdvancedSlider4 => RigSelectedHandlePanel?.AdvancedSlider4Target;

        private TextBlock RigD7AdvancedHint4 => RigSelectedHandlePanel?.AdvancedHint4Target;

        /// <summary>
        /// Single-shot timer that puts the status hint back to its default text;
        /// InitializeRigOverviewStatusHint sets its interval and Tick handler.
        /// </summary>
        private readonly DispatcherTimer _rigOverviewStatusResetTimer = new DispatcherTimer();
        /// <summary>
        /// Stopped in PrepareForHostShutdown along with the other timers owned here.
        /// </summary>
        private readonly DispatcherTimer _setupAssistantMapRefreshTimer = new DispatcherTimer();
        private DateTime _setupAssistantLastMapRefreshStampUtc = DateTime.MinValue;
        /// <summary>
        /// Timestamp paired with the cached live EffectMap candidate list below; both start empty
        /// so the first lookup has no cache to reuse.
        /// </summary>
        private DateTime _simHubLiveRoutingProbeCacheUtc = DateTime.MinValue;
        private List<SimHubLiveEffectMapCandidate> _simHubLiveRoutingProbeCache = new List<SimHubLiveEffectMapCandidate>();
        private DateTime _simHubRoutingProbeDiagnosticWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Non-null defaults let the string fields below be compared and concatenated without null
        /// checks.
        /// </summary>
        private string _selectedRigZoneLabel = string.Empty;
        /// <summary>
        /// ShouldShowRigOverviewStatusHint compares this case-insensitively with "Fov"; the
        /// starting value "Overview" keeps the hint visible.
        /// </summary>
        private string _rigTuningState = "Overview";
        private string _lastRigDetailKey = "Overview";
        private string _lastRigDetailLabel = "Rig overview";
        private string _currentRigDetailKey = "Overview";
        private string _currentRigDetailLabel = "Rig overview";
        private string _rigForwardDetailKey = string.Empty;
        private string _rigForwardDetailLabel = string.Empty;
        private string _rigOverviewChoiceLeftKey = string.Empty;
        private string _rigOverviewChoiceRightKey = string.Empty;
        private DateTime _rigFloatingNavHintTargetLockedUntilUtc = DateTime.MinValue;
        private string _lastRigSetupZoneId = string.Empty;
        private string _lastRigSetupZoneRouteKey = string.Empty;
        private string _lastRigSetupZoneFamily = string.Empty;
        private string _lastRigTestPulseRequestPreview = string.Empty;
        private string _lastRigTestPulseRequestId = string.Empty;
        private string _lastRigTestPulseBridgeStatus = string.Empty;
        private string _lastPluginMappedAudioPulseZoneId = string.Empty;
        private string _lastPluginMappedAudioPulseHint = string.Empty;
        private DateTime _lastPluginMappedAudioPulseUtc = DateTime.MinValue;
        private string _rigPluginHoverSuppressedZoneId = string.Empty;
        private string _anthemClickZoneId = string.Empty;
        private string _anthemArmZoneId = string.Empty;
        /// <summary>
        /// Anthem gesture bookkeeping; DateTime.MinValue means no click, arm or trigger has
        /// happened yet.
        /// </summary>
        private DateTime _anthemArmUtc = DateTime.MinValue;
        private DateTime _anthemSequenceStartUtc = DateTime.MinValue;
        private DateTime _anthemClickUtc = DateTime.MinValue;
        private string _anthemLastCountedZoneId = string.Empty;
        private DateTime _anthemLastCountedUtc = DateTime.MinValue;
        private DateTime _anthemLastTriggeredUtc = DateTime.MinValue;
        /// <summary>
        /// Created once and kept for the control's lifetime.
        /// </summary>
        private readonly EVLEREN.Core.Setup.RigTestPulseBridge _rigTestPulseBridge = new EVLEREN.Core.Setup.RigTestPulseBridge();
        /// <summary>
        /// Stopped during shutdown like the other DispatcherTimers.
        /// </summary>
        private readonly DispatcherTimer _pulseVisualWaveTimer = new DispatcherTimer();
        private DateTime _pulseVisualPulseStartUtc = DateTime.MinValue;
        private DateTime _pulseVisualIdleStartUtc = DateTime.MinValue;
        /// <summary>
        /// Default pulse length in seconds; BeginPulseVisualization sets it to 0.75 again and
        /// BeginAnthemVisualization replaces it with the sequence total.
        /// </summary>
        private double _pulseVisualPulseDurationSeconds = 0.75;
        private string _pulseVisualActiveRouteText = string.Empty;
        private string _pulseVisualActiveZoneText = string.Empty;
        /// <summary>
        /// Last zone and route text stay set after a pulse ends, so the idle panel keeps showing
        /// the most recent route rather than the mapping status line.
        /// </summary>
        private string _pulseVisualLastRouteText = string.Empty;
        private string _pulseVisualLastZoneText = string.Empty;
        private string _pulseVisualTitleFullText = string.Empty;
        /// <summary>
        /// Each D6 value starts at 0.5.
        /// </summary>
        private double _rigD6DragStartValue = 0.5;
        private string _rigD6ActiveGroup = "RoadFeelFront";
        private double _rigD6RoadFeelFront = 0.5;
        private double _rigD6RoadFeelRear = 0.5;
        private double _rigD6TyreScrubFront = 0.5;
        private double _rigD6TyreScrubRear = 0.5;
        private double _rigD6BrakeFeelFront = 0.5;
        private double _rigD6BrakeFeelRear = 0.5;
        private double _rigD6AbsLock = 0.5;
        private double _rigD6EngineDrivetrain = 0.5;
        private double _rigD6ClutchGearshift = 0.5;
        private double _rigD6Engine = 0.5;
        private double _rigD6Drivetrain = 0.5;
        private double _rigD6ClutchEngagement = 0.5;
        private double _rigD6GearboxShifts = 0.5;
        private double _rigD6DragStartSecondaryValue = 0.5;
        private string _rigD6ActiveSecondaryGroup = string.Empty;
        private string _rigD6ActiveTag = string.Empty;
        private string _rigD6DualAxisLock = string.Empty;
        private double _rigD6EngineTyres = 0.5;
        private double _rigD6SuspImpactFront = 0.5;
        private double _rigD6SuspImpactRear = 0.5;
        private double _rigD6SuspVibrationFront = 0.5;
        private double _rigD6SuspVibrationRear = 0.5;
        /// <summary>
        /// Both dictionaries use OrdinalIgnoreCase, so keys that differ only in letter case share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, double> _rigD7StoredDisplayValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _rigD7AdvancedLoadedValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private DateTime _rigD7PanelLastClickUtc = DateTime.MinValue;
        /// <summary>
        /// -1 marks that no click has been recorded yet.
        /// </summary>
        private int _rigD7PanelLastClickTimestamp = -1;
        private DateTime _rigD7ThumbLastClickUtc = DateTime.MinValue;
        private int _rigD7ThumbLastClickTimestamp = -1;
        /// <summary>
        /// Stores each element's Visibility by element so it can be put back later.
        /// </summary>
        private readonly Dictionary<UIElement, Visibility> _rigFovTopViewOriginalVisibility = new Dictionary<UIElement, Visibility>();

        /// <summary>
        /// Order matters: InitializeComponent must run first because every following line reads
        /// named elements it creates, and the side chooser fields are copied from the chooser
        /// control before any handler that might read them is installed.
        /// </summary>
        public EVLERENSettingsControl()
        {
            InitializeComponent();
            RigOverviewSideChooser = RigOverviewSideChooserControl;
            RigOverviewChoiceLeft = RigOverviewSideChooserControl.ChoiceLeft;
            RigOverviewChoiceRight = RigOverviewSideChooserControl.ChoiceRight;
            ConnectRigSelectedHandlePanelParts();
            // Layout handlers for the settings drawer, advanced panel and auto-launch panel.
            AttachLayoutEventHandlers(SettingsDrawerScrollViewer, AdvancedSettingsPanel, AutoLaunchPanel);
            // Hooks Unloaded so timers stop when the control leaves the tree.
            InstallHostLifecycleCleanupHooks();
            InstallRigGlobalRightClickHandlers();
            InstallRigFovInputSurfaceCarrierHandlers();
            InstallRigFovMouseWheelHandlers();
            InstallRigD7PanelMouseWheelHandlers();
            InstallRigGlobalGainRailHandlers();
            InstallRigSharedStyleEventHandlers();
            InstallSharedPluginRootWarmupProbe();
            InstallSetupAssistantMapRefreshHooks();
            // Status hint and pulse panel are initialised after the handlers so their first text
            // reflects the configured state.
            InitializeRigOverviewStatusHint();
            InitializePulseVisualPanel();
            TryLoadBannerImage();
            // View selection comes last, once the hint, pulse panel and banner are in place.
            InitializeRigViewSelection();
        }

        private void InstallHostLifecycleCleanupHooks()
        {
            // Stop tiny UI timers when the plugin/settings surface is unloaded.
            // This prevents an old WPF visual tree from touching controls after
            // SimHub has started to dispose them during restart/update/plugin shutdown.
            try
            {
                // Unloaded can fire more than once; PrepareForHostShutdown only stops and
                // releases, so repeated calls do no harm.
                this.Unloaded += (_, __) => PrepareForHostShutdown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every step has its own try/catch, so one failing step cannot skip the rest; stopping a
        /// DispatcherTimer that is not running has no effect.
        /// </summary>
        public void PrepareForHostShutdown()
        {
            // Single shutdown owner for the control's own Unloaded and the plugin's settings host.
            // No timer may keep touching WPF controls after SimHub starts disposing the plugin
            // settings view.
            try { _rigOverviewStatusResetTimer.Stop(); } catch { }
            try { _setupAssistantMapRefreshTimer.Stop(); } catch { }
            try { _pulseVisualWaveTimer.Stop(); } catch { }
            // Stops slider auto-repeat and the pedal press loop, passing the stored target and
            // full top/height values.
            try { StopD7PanelSliderRepeat(); } catch { }
            try { StopD6PedalPressLoop(_rigD7PedalPressTarget, _rigD7PedalPressFullTop, _rigD7PedalPressFullHeight); } catch { }
            try
            {
                // The settle timer field is checked for null before Stop is called on it.
                if (_rigD7ProfileStripAutosaveSettleTimer != null)
                    _rigD7ProfileStripAutosaveSettleTimer.Stop();
            }
            catch
            {
            }
            try
            {
                // Mouse.Captured is an IInputElement that can be a UIElement or a ContentElement,
                // so both casts are tried to release whichever one holds capture.
                UIElement captured = Mouse.Captured as UIElement;
                if (captured != null) captured.ReleaseMouseCapture();
            }
            catch
            {
            }
            try
            {
                ContentElement capturedContent = Mouse.Captured as ContentElement;
                if (capturedContent != null) capturedContent.ReleaseMouseCapture();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wires the pulse panel so it returns to idle text after each pulse, and fills the idle
        /// text now and again on Loaded.
        /// </summary>
        private void InitializePulseVisualPanel()
        {
            try
            {
                // Records when the panel went idle.
                _pulseVisualIdleStartUtc = DateTime.UtcNow;

                if (PulseVisualPanel != null)
                {
                    // When a pulse finishes, restores the normal z-index and rewrites the idle
                    // text; each call is guarded separately.
                    PulseVisualPanel.PulseEnded += (_, __) =>
                    {
                        try { ApplyPulseVisualNormalLayer(); } catch { }
                        try { RefreshPulseVisualIdlePanel(); } catch { }
                    };
                }

                // Refreshing on Loaded picks up mapping and live routing data that may not exist
                // yet at construction time.
                this.Loaded += (_, __) =>
                {
                    RefreshPulseVisualIdlePanel();
                };

                RefreshPulseVisualIdlePanel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records the shared hover chip's visibility and reapplies the pulse panel layer;
        /// placement is left to the shared helper.
        /// </summary>
        private void SharedRigOverviewFloatingHintVisibilityChanged(object sender, bool visible)
        {
            try
            {
                // Shared EVLEREN.UI helper can signal the hover chip show/hide state.
                // Keep this visible without deciding placement.
                _sharedOverviewFloatingHintVisible = visible;
                ApplyPulseVisualNormalLayer();
            }
            catch
            {
            }
        }

        private void ApplyPulseVisualNormalLayer()
        {
            // Shared EVLEREN.UI visibility-only helper.
            // Keep the pulse panel visible at the approved neutral layer, without taking
            // placement/layout ownership away from the shared hover chip helpers.
            try
            {
                if (PulseVisualPanel == null) return;
                // 58 is the z-index used for the pulse panel.
                Panel.SetZIndex(PulseVisualPanel, 58);
            }
            catch
            {
            }
        }

        private void ApplyPulseVisualBehindHoverLayer()
        {
            // Shared EVLEREN.UI visibility-only helper: keep the pulse panel visible,
            // but explicitly behind the hover chip / hover hint.
            try
            {
                if (PulseVisualPanel == null) return;
                // Sets z-index 58, the same value ApplyPulseVisualNormalLayer uses.
                Panel.SetZIndex(PulseVisualPanel, 58);
            }
            catch
            {
            }
        }

        private void RefreshPulseVisualIdlePanel()
        {
            // Shared EVLEREN.UI diagnostics only.
            // Reads Setup Assistant mapping CSV + live SimHub EffectMap rows
            // so mapping-first diagnostics can show real output/channel coverage.
            try
            {
                // Does nothing while a pulse is showing, so the idle text cannot overwrite the
                // pulse display.
                if (PulseVisualPanel == null || PulseVisualPanel.IsPulseActive) return;

                PulseVisualMappingSummary summary = BuildPulseVisualMappingSummary();
                // Once any pulse has run, the second line shows that last route; before that it
                // shows the mapping status line.
                string info = !string.IsNullOrWhiteSpace(_pulseVisualLastRouteText)
                    ? FormatPulseVisualPulseInfo(_pulseVisualLastZoneText, _pulseVisualLastRouteText)
                    : summary.StatusLine;

                PulseVisualPanel.SetIdleText(summary.PrimaryLine, info);
                // Also reapplies FOV-mode visibility each time the idle text is refreshed.
                UpdatePulseVisualPanelVisibilityForRigMode();
            }
            catch
            {
            }
        }

        private void UpdatePulseVisualPanelVisibilityForRigMode()
        {
            // FOV mode needs more room for the Full FOV Top View / Flashlight panel.
            // The pulse panel is still available in everyday rig-routing mode, but it must not
            // overlap the 3D FOV onboarding area when that view is open.
            try
            {
                if (PulseVisualPanel == null) return;
                // Collapsed rather than Hidden, so the panel gives its layout space to the FOV
                // view.
                PulseVisualPanel.Visibility = _rigFovViewVisible ? Visibility.Collapsed : Visibility.Visible;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds both lines from scratch on every call, reading the CSV from disk and the live
        /// routing list each time. If neither source yields anything, the summary is returned as
        /// constructed.
        /// </summary>
        private PulseVisualMappingSummary BuildPulseVisualMappingSummary()
        {
            // The pulse panel must answer two different questions:
            // 1) What did the approved route underline report the last time a
            //    physical bass device was actually fired?
            // 2) Is the Setup Assistant mapping/live SimHub routing ready?
            //
            // Keep those separate. Do not fire a separate startup/title-click bass
            // diagnostic. The bottom Fired/Fire line should be updated only by
            // PulseVisualPanel.BeginPulse(...), called from the actual device request path.
            PulseVisualMappingSummary summary = new PulseVisualMappingSummary();

            try
            {
                // All sets use OrdinalIgnoreCase, so "BassA" and "bassa" count as one device.
                HashSet<string> devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> deviceChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> zones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, HashSet<int>> deviceChannelMap = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

                // Only the newest mapping CSV in the Setup Assistant data folder is read.
                string latestMappingCsv = GetLatestSetupAssistantMappingCsvForPluginOverview(GetSetupAssistantDataFolderForPluginOverview());
                if (!string.IsNullOrWhiteSpace(latestMappingCsv) && File.Exists(latestMappingCsv))
                {
                    string[] lines = File.ReadAllLines(latestMappingCsv);
                    // Starts at 1 to skip the header row. Columns are read as 1 = device, 2 =
                    // channel, 3 = zone, and rows with fewer than four columns are skipped.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        List<string> columns = RigSetupMappingCsv.ParseCsvLine(lines[i]);
                        if (columns.Count < 4) continue;

                        string device = columns.Count > 1 ? (columns[1] ?? string.Empty).Trim() : string.Empty;
                        int channel = ParseSetupAssistantChannelNumber(columns.Count > 2 ? columns[2] : string.Empty);
                        string zone = RigSetupMappingCsv.NormalizeZoneId(columns.Count > 3 ? columns[3] : string.Empty);

                        // Rows with a blank device, a channel of zero or less, or a blank
                        // normalized zone are ignored.
                        if (string.IsNullOrWhiteSpace(device) || channel <= 0 || string.IsNullOrWhiteSpace(zone))
                            continue;

                        devices.Add(device);
                        // A pair key like "BassA|2" counts each device/channel pair once, even if
                        // several zones map to it.
                        deviceChannels.Add(device + "|" + channel.ToString(CultureInfo.InvariantCulture));
                        AddPulseVisualDeviceChannel(deviceChannelMap, device, channel);
                        zones.Add(zone);
                    }
                }

                int liveOutputs = 0;
                int liveChannels = 0;

                // Separate try, so a failure reading live routing still keeps the CSV results.
                try
                {
                    // No plugin or PluginManager means no live candidates, and both live counts
                    // stay 0.
                    PluginManager pm = Plugin != null ? Plugin.PluginManager : null;
                    List<SimHubLiveEffectMapCandidate> liveCandidates = (pm != null)
                        ? GetCachedLiveSimHubEffectMapCandidatesForPluginOverview(pm)
                        : null;

                    if (liveCandidates != null)
                    {
                        // Only enabled candidates are counted. Each of EffectMap slots 1 to 8 with
                        // at least one label counts as a routed channel, and an output counts once
                        // if any slot has labels; for example labels in slots 1 and 3 add 2
                        // channels and 1 output.
                        foreach (SimHubLiveEffectMapCandidate candidate in liveCandidates.Where(c => c != null && c.IsEnabled))
                        {
                            bool outputHasChannels = false;
                            for (int mapIndex = 1; mapIndex <= 8; mapIndex++)
                            {
                                List<string> labels = ReadLiveSimHubEffectMapLabelsForPluginOverview(candidate.Store, mapIndex);
                                if (labels == null || labels.Count == 0) continue;
                                liveChannels++;
                                outputHasChannels = true;
                            }
                            if (outputHasChannels) liveOutputs++;
                        }
                    }
                }
                catch
                {
                }

                // CSV mapping takes priority over live routing for the primary line; live routing
                // only changes the status wording here.
                if (deviceChannels.Count > 0)
                {
                    string linked = FormatPulseVisualDeviceChannelLine(deviceChannelMap);
                    // The fallback "N devices ::: M mapped channels" form is used only if the
                    // per-device line comes back empty.
                    summary.PrimaryLine = !string.IsNullOrWhiteSpace(linked)
                        ? linked
                        : devices.Count.ToString(CultureInfo.InvariantCulture) + " " + PluralizePulseVisual("device", devices.Count)
                            + " ::: " + deviceChannels.Count.ToString(CultureInfo.InvariantCulture) + " mapped " + PluralizePulseVisual("channel", deviceChannels.Count);
                    summary.StatusLine = liveOutputs > 0
                        ? "Live SimHub routing available. Right-click a mapped shaker to test."
                        : "Setup Assistant mapping loaded. Right-click a mapped shaker to test.";
                }
                else if (liveChannels > 0)
                {
                    summary.PrimaryLine = "SimHub live ::: " + liveOutputs.ToString(CultureInfo.InvariantCulture) + " " + PluralizePulseVisual("output", liveOutputs)
                        + " / " + liveChannels.ToString(CultureInfo.InvariantCulture) + " routed " + PluralizePulseVisual("channel", liveChannels);
                    summary.StatusLine = "Live routing is readable. Run Setup Assistant to map physical shakers.";
                }
            }
            catch
            {
            }

            return summary;
        }

        /// <summary>
        /// Groups channel numbers under the trimmed device name; the HashSet drops a channel listed
        /// twice for the same device.
        /// </summary>
        private static void AddPulseVisualDeviceChannel(Dictionary<string, HashSet<int>> target, string device, int channel)
        {
            try
            {
                // Blank devices and channels of zero or less are ignored, matching the row filter
                // in the caller.
                if (target == null || string.IsNullOrWhiteSpace(device) || channel <= 0) return;
                HashSet<int> values;
                if (!target.TryGetValue(device.Trim(), out values))
                {
                    values = new HashSet<int>();
                    target[device.Trim()] = values;
                }
                values.Add(channel);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Produces one "Device Nch" entry per device, sorted case-insensitively and joined with "
        /// | ". For example BassB {1} and BassA {1,2} give "BassA 2ch | BassB 1ch".
        /// </summary>
        private static string FormatPulseVisualDeviceChannelLine(Dictionary<string, HashSet<int>> deviceChannels)
        {
            try
            {
                if (deviceChannels == null || deviceChannels.Count == 0) return string.Empty;
                return string.Join(" | ", deviceChannels
                    .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => kv.Key + " " + Math.Max(0, kv.Value == null ? 0 : kv.Value.Count).ToString(CultureInfo.InvariantCulture) + "ch")
                    .ToArray());
            }
            catch
            {
                // Any formatting failure yields an empty string, which makes the caller use its
                // count-based fallback.
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces the primary line with the given text. The second line is chosen the same way as
        /// in RefreshPulseVisualIdlePanel, but this method does not check whether a pulse is
        /// active.
        /// </summary>
        private void SetPulseVisualTitleText(string text)
        {
            try
            {
                if (PulseVisualPanel != null)
                {
                    PulseVisualPanel.SetIdleText(text, string.IsNullOrWhiteSpace(_pulseVisualLastRouteText)
                        ? BuildPulseVisualMappingSummary().StatusLine
                        : FormatPulseVisualPulseInfo(_pulseVisualLastZoneText, _pulseVisualLastRouteText));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The body is empty and the argument is ignored.
        /// </summary>
        private void UpdatePulseVisualTitleMarquee(bool force)
        {
            // No marquee in the shared pulse panel version.
        }

        /// <summary>
        /// Turns a route like "Road &gt; Ch1 &gt; SeatLeft" into "&lt;normalized SeatLeft&gt; :::
        /// Ch1 on Road". The first part is the effect source, the second is the output and the last
        /// is the zone, so parts between the second and the last are dropped.
        /// </summary>
        private static string FormatPulseVisualPulseInfo(string zoneId, string routeText)
        {
            try
            {
                string route = (routeText ?? string.Empty).Trim();
                string zone = RigSetupMappingCsv.NormalizeZoneId(zoneId);

                if (!string.IsNullOrWhiteSpace(route))
                {
                    // Empty segments are removed, so "A >> B > C" still splits into three parts.
                    string[] parts = route.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => (p ?? string.Empty).Trim())
                        .Where(p => p.Length > 0)
                        .ToArray();

                    if (parts.Length >= 3)
                    {
                        string effectSource = parts[0];
                        string triggeredOutput = parts[1];
                        string target = RigSetupMappingCsv.NormalizeZoneId(parts[parts.Length - 1]);
                        return target + " ::: " + triggeredOutput + " on " + effectSource;
                    }

                    // With one or two parts the trimmed route is returned unchanged.
                    return route;
                }

                // With no route text, the normalized zone is shown, or the right-click prompt if
                // the zone is blank as well.
                return string.IsNullOrWhiteSpace(zone) ? "Right-click a mapped shaker to test." : zone;
            }
            catch
            {
                // On error, falls back to the raw route text or the prompt.
                return string.IsNullOrWhiteSpace(routeText) ? "Right-click a mapped shaker to test." : routeText;
            }
        }

        /// <summary>
        /// Adds "s" for every count except 1, so 0 gives "devices".
        /// </summary>
        private static string PluralizePulseVisual(string singular, int count)
        {
            return count == 1 ? singular : singular + "s";
        }

        /// <summary>
        /// Starts the single-pulse display for a test fire: it stores the zone and route as both
        /// active and last, hides hover info, resets the layer, then hands the panel a freshly
        /// built primary line.
        /// </summary>
        private void BeginPulseVisualization(string zoneId, string routeText)
        {
            try
            {
                _pulseVisualPulseStartUtc = DateTime.UtcNow;
                // Evaluates to 0.75 seconds.
                _pulseVisualPulseDurationSeconds = Math.Max(0.25, 0.75);
                _pulseVisualActiveZoneText = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                _pulseVisualActiveRouteText = (routeText ?? string.Empty).Trim();
                // The last-route copies outlive the pulse and feed the idle text after PulseEnded.
                _pulseVisualLastZoneText = _pulseVisualActiveZoneText;
                _pulseVisualLastRouteText = _pulseVisualActiveRouteText;

                try
                {
                    // Hover info is hidden first so it is not left over the pulse display.
                    HideRigDetailHoverInfo();
                }
                catch
                {
                }

                try
                {
                    ApplyPulseVisualNormalLayer();
                }
                catch
                {
                }

                // BuildPulseVisualMappingSummary rereads the CSV here, so the primary line
                // reflects the mapping at fire time.
                if (PulseVisualPanel != null)
                    PulseVisualPanel.BeginPulse(BuildPulseVisualMappingSummary().PrimaryLine, FormatPulseVisualPulseInfo(_pulseVisualActiveZoneText, _pulseVisualActiveRouteText), _pulseVisualPulseDurationSeconds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same flow as BeginPulseVisualization, but it plays a timed sequence built from the
        /// anthem duration, frequency and gap arrays instead of one pulse.
        /// </summary>
        private void BeginAnthemVisualization(string zoneId, string routeText)
        {
            try
            {
                _pulseVisualPulseStartUtc = DateTime.UtcNow;
                // Total sequence length, at least 12 seconds, from
                // ComputeBelgianAnthemTotalSeconds.
                _pulseVisualPulseDurationSeconds = ComputeBelgianAnthemTotalSeconds();
                _pulseVisualActiveZoneText = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                _pulseVisualActiveRouteText = (routeText ?? string.Empty).Trim();
                _pulseVisualLastZoneText = _pulseVisualActiveZoneText;
                _pulseVisualLastRouteText = _pulseVisualActiveRouteText;

                try
                {
                    HideRigDetailHoverInfo();
                }
                catch
                {
                }

                try
                {
                    ApplyPulseVisualNormalLayer();
                }
                catch
                {
                }

                if (PulseVisualPanel != null)
                    PulseVisualPanel.BeginPulseSequence(BuildPulseVisualMappingSummary().PrimaryLine, FormatPulseVisualPulseInfo(_pulseVisualActiveZoneText, _pulseVisualActiveRouteText), BelgianAnthemDurationsSeconds, BelgianAnthemFrequenciesHz, BelgianAnthemGapsSeconds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds each note duration, clamped at zero, plus one gap after every note except the last,
        /// then enforces a 12 second minimum. For example, three 0.5 s notes with 0.1 s gaps give
        /// 1.7 s, so 12.0 is returned.
        /// </summary>
        private static double ComputeBelgianAnthemTotalSeconds()
        {
            double total = 0.0;
            for (int i = 0; i < BelgianAnthemDurationsSeconds.Length; i++)
            {
                total += Math.Max(0.0, BelgianAnthemDurationsSeconds[i]);
                if (i < BelgianAnthemDurationsSeconds.Length - 1)
                    total += GetBelgianAnthemGapSeconds(i);
            }
            return Math.Max(12.0, total);
        }

        /// <summary>
        /// Returns the gap for that note index, clamped at zero. If the gap array is missing or the
        /// index is out of range, it returns the single BelgianAnthemGapSeconds value, also
        /// clamped.
        /// </summary>
        private static double GetBelgianAnthemGapSeconds(int index)
        {
            // Tiny guard so a partially-initialized assembly/control state can never turn the
            // per-note minimum-gap pacing into an IndexOutOfRange exception.
            try
            {
                if (BelgianAnthemGapsSeconds != null && index >= 0 && index < BelgianAnthemGapsSeconds.Length)
                    return Math.Max(0.0, BelgianAnthemGapsSeconds[index]);
            }
            catch
            {
            }
            return Math.Max(0.0, BelgianAnthemGapSeconds);
        }

        /// <summary>
        /// Shows gesture progress out of 7 for 0.75 seconds, with the count clamped to 1..7, so 0
        /// shows "1/7" and 9 shows "7/7".
        /// </summary>
        private void ShowBelgianAnthemGestureProgress(string zoneId, int count)
        {
            try
            {
                string displayZone = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                PulseVisualMappingSummary summary = BuildPulseVisualMappingSummary();
                // "Mapped outputs" stands in when no primary line could be built.
                if (PulseVisualPanel != null)
                    PulseVisualPanel.ShowGestureProgress(string.IsNullOrWhiteSpace(summary.PrimaryLine) ? "Mapped outputs" : summary.PrimaryLine, "Hidden sequence gesture ::: " + Math.Max(1, Math.Min(7, count)).ToString(CultureInfo.InvariantCulture) + "/7" + (string.IsNullOrWhiteSpace(displayZone) ? string.Empty : " on " + displayZone), 0.75);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The body is empty.
        /// </summary>
        private void UpdatePulseVisualWaveFrame()
        {
            // No persistent ECG lane in the shared pulse panel design.
        }

        /// <summary>
        /// The body is empty and all three arguments are ignored.
        /// </summary>
        private void DrawPulseVisualWave(double envelope, double phase, bool idle)
        {
            // No persistent ECG lane in the shared pulse panel design.
        }

        /// <summary>
        /// Sets the reset timer to 2.25 seconds and shows the overview default without scheduling a
        /// reset.
        /// </summary>
        private void InitializeRigOverviewStatusHint()
        {
            try
            {
                _rigOverviewStatusResetTimer.Interval = TimeSpan.FromSeconds(2.25);
                _rigOverviewStatusResetTimer.Tick += (_, __) =>
                {
                    try
                    {
                        // Stopping inside Tick makes the timer fire once per Start.
                        _rigOverviewStatusResetTimer.Stop();
                        // Restores the default for the current view, which may be the detail text
                        // if the tuning overlay opened meanwhile.
                        ShowRigOverviewStatusHint(GetRigOverviewDefaultStatusHintForCurrentView(), false);
                    }
                    catch
                    {
                    }
                };
                ShowRigOverviewStatusHint(RigOverviewDefaultStatusHintText, false);
            }
            catch
            {
            }
        }

        private string GetRigOverviewDefaultStatusHintForCurrentView()
        {
            try
            {
                // Detail hint text while the tuning overlay is visible, otherwise the overview
                // text; on error, the overview text.
                return IsRigTuningOverlayVisible()
                    ? RigDetailStatusHintText
                    : RigOverviewDefaultStatusHintText;
            }
            catch
            {
                return RigOverviewDefaultStatusHintText;
            }
        }

        /// <summary>
        /// Shows text in the status hint. When resetToDefault is true and the text is not already
        /// the current default, it returns to the default after 2.25 seconds. For example, "Saved"
        /// with reset shows for 2.25 s and then reverts, while the default text with reset starts
        /// no timer.
        /// </summary>
        private void ShowRigOverviewStatusHint(string text, bool resetToDefault)
        {
            try
            {
                if (RigOverviewStatusHint == null || RigOverviewStatusHintText == null) return;

                string defaultText = GetRigOverviewDefaultStatusHintForCurrentView();

                // Blank or null text shows the current view's default.
                string clean = string.IsNullOrWhiteSpace(text)
                    ? defaultText
                    : text.Trim();

                RigOverviewStatusHintText.Text = clean;
                // The text is always updated, but the hint stays collapsed in FOV mode.
                RigOverviewStatusHint.Visibility = ShouldShowRigOverviewStatusHint()
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Full opacity is set again in case an earlier fade left it lower.
                RigOverviewStatusHint.Opacity = 1.0;

                // Stop comes first, so each new message restarts the 2.25 second countdown instead
                // of using what was left of an older one.
                _rigOverviewStatusResetTimer.Stop();
                if (resetToDefault && !string.Equals(clean, defaultText, StringComparison.Ordinal))
                    _rigOverviewStatusResetTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The hint is hidden while the FOV view is visible or the tuning state is "Fov" in any
        /// letter case.
        /// </summary>
        private bool ShouldShowRigOverviewStatusHint()
        {
            try
            {
                // Hide the on-rig hint copy when the plugin is in FOV mode.
                return !_rigFovViewVisible && !string.Equals(_rigTuningState, "Fov", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // On error the hint stays visible.
                return true;
            }
        }

        /// <summary>
        /// Reapplies only visibility; the hint text is left as it is.
        /// </summary>
        private void RefreshRigOverviewStatusHintVisibility()
        {
            try
            {
                if (RigOverviewStatusHint == null) return;

                RigOverviewStatusHint.Visibility = ShouldShowRigOverviewStatusHint()
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads an image from an absolute pack URI into the target. On any failure the target's
        /// Source is left unchanged.
        /// </summary>
        private static void TryLoadResourceInto(Image target, string packUri)
        {
            if (target == null) return;

            try
            {
                Uri uri = new Uri(packUri, UriKind.Absolute);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // OnLoad reads the whole image during EndInit, so no stream stays open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the bitmap read-only, and a frozen bitmap can be used from any
                // thread.
                image.Freeze();
                target.Source = image;
            }
            catch
            {
            }
        }

    }
}
