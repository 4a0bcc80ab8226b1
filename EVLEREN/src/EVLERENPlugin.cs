using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GameReaderCommon;
using Microsoft.Win32;
using EVLEREN.Core.Codec;
using EVLEREN.Core.Models;
using Newtonsoft.Json;
using EVLEREN.UI;
using SimHub.Plugins;

namespace EVLEREN
{
    [PluginDescription("EVLEREN String Theory Haptics for SimHub. Copyright Sam Carter.")]
    [PluginAuthor("Sam Carter")]
    [PluginName("EVLEREN")]
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        private const int ProcessingModeCodec = 0;
        private const int ProcessingModeDirectTelemetry = 1;
        private const int ProcessingModeMax = ProcessingModeDirectTelemetry;
        /// <summary>
        /// Declared volatile because the hotkey, the UI and the telemetry tick all read and write
        /// it from different threads.
        /// </summary>
        private volatile int _processingModeIndex = ProcessingModeCodec;
        private CodecFrame _coreBrakeOut;
        private SuspensionState _suspensionState;
        private CodecFrame _coreSuspensionDebugOut;
        private CodecFrame _coreTyreStackOut;
        private CodecFrame _coreRoadFeelDebugOut;
        private ChassisLoadFrame _chassisLoadDebug;
        private ChassisLoadState _chassisLoadState;
        private RoadFeelState _roadFeelState;
        private PowertrainState _powertrainState;
        private StTensionerState _stTensionerState;

        // -------------------------------------------------
        // Update notifier
        // -------------------------------------------------
        private const string UpdateManifestUrl =
            "https://updates.example/EVLEREN/latest.json";

        private const string PurchaseUrlDefault = "https://store.example/checkout/buy/PURCHASE_PRODUCT_ID";

        private Control _settingsControl;

        // Global hotkey: Ctrl+Alt+M toggles EVLEREN Codec / Direct Telemetry.
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// This id must match the one checked in HotkeyMessageHook and the one passed to
        /// UnregisterHotKey.
        /// </summary>
        private const int HOTKEY_ID_TOGGLE_PROCESSING_MODE = 0x0A55;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint VK_M = 0x4D;

        public const string BuildVersion = "1.1.7";
        public const string BuildChannel = "Release";
        public const string BuildId = "2026-06-19";

        // Edition: paid unlock (license key) vs free demo
        public const bool PaidEdition = false;

        // Demo boost: ST Premium preview
        private const int DemoBoostMinutes = 15;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        private double _lastSpeedKmh;

        private bool _demoGameRunning = false;

        // Event-driven status refresh guards. Plugin ticks are fast, so only
        // refresh the toast/status text when visible state changes or a slow heartbeat is due.
        private bool _demoStatusLastActive = false;
        private bool _demoStatusLastCoolingDown = false;
        private bool _demoStatusLastStopped = false;
        public PluginManager PluginManager { get; set; }

        public string PurchaseUrl => PurchaseUrlDefault;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged can be raised from the telemetry thread. When an application dispatcher
        /// exists and this is not its thread, the event is posted to the UI thread asynchronously.
        /// If there is no application or no dispatcher, or if the dispatcher access throws, the
        /// event is raised on the calling thread instead.
        /// </summary>
        private void RaisePropertyChanged(string propertyName) {
            try {
                Application app = Application.Current;
                Dispatcher dispatcher = (app != null) ? app.Dispatcher : null;
                if (dispatcher != null && !dispatcher.CheckAccess()) {
                    dispatcher.BeginInvoke((Action)(() => {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    }));
                    return;
                }
            } catch {
            }

            // Copies the handler to a local so that a subscriber removed between the null check
            // and the call cannot cause a null dereference.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) {
                h(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public bool IsDevMode
        {
            get
            {
                return IsEvlerenDevModeEnabled();
            }
        }

        /// <summary>
        /// Dev mode is on if the environment variable holds a truthy value, or if either marker
        /// file exists. Every failure is swallowed and reads as not enabled. This is checked on
        /// each read of IsDevMode, so it touches the file system each time.
        /// </summary>
        private static bool IsEvlerenDevModeEnabled()
        {
            try
            {
                string envValue = (Environment.GetEnvironmentVariable("EVLEREN_DEV_MODE") ?? "").Trim();
                if (IsTruthyEvlerenDevModeValue(envValue))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                foreach (string markerPath in GetEvlerenDevModeMarkerFilePaths())
                {
                    if (string.IsNullOrWhiteSpace(markerPath)) continue;
                    try
                    {
                        if (File.Exists(markerPath))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool IsTruthyEvlerenDevModeValue(string value)
        {
            // Matching ignores case but is otherwise exact. The caller trims the value, so " TRUE
            // " counts and "enabled" does not.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields the per-user marker path first and then the machine-wide one. The set drops a
        /// repeat in case both folders resolve to the same place. A folder lookup that throws or
        /// returns an empty path is skipped.
        /// </summary>
        private static IEnumerable<string> GetEvlerenDevModeMarkerFilePaths()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string localState = string.Empty;
            try
            {
                localState = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DorsaDex",
                    "EVLEREN",
                    "evleren-dev-mode.enable"
                );
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(localState) && seen.Add(localState))
            {
                yield return localState;
            }

            string commonState = string.Empty;
            try
            {
                commonState = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DorsaDex",
                    "EVLEREN",
                    "evleren-dev-mode.enable"
                );
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(commonState) && seen.Add(commonState))
            {
                yield return commonState;
            }
        }
        /// <summary>
        /// Single source of truth for premium features:
        /// true when licensed OR demo boost is currently active.
        /// </summary>
        public bool PremiumActive
        {
            // Premium features must check this property instead of IsPaidEdition, so that an
            // active preview also unlocks them.
            get { return IsPaidEdition || IsDemoBoostActive; }
        }


        private void TryRegisterHotkey() {
            try {
                // A thread hotkey (no window) arrives as a thread message, which the hook filters.
                RegisterHotKey(IntPtr.Zero, HOTKEY_ID_TOGGLE_PROCESSING_MODE, MOD_CONTROL | MOD_ALT, VK_M);
                System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage += HotkeyMessageHook;
            }
            catch {
            }
        }

        private void TryUnregisterHotkey() {
            try {
                System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage -= HotkeyMessageHook;
                UnregisterHotKey(IntPtr.Zero, HOTKEY_ID_TOGGLE_PROCESSING_MODE);
            }
            catch {
            }
        }

        private void HotkeyMessageHook(ref System.Windows.Interop.MSG msg, ref bool handled) {
            // Only reacts to the hotkey id registered for the mode toggle. Other hotkey messages
            // are left unhandled for other hooks.
            if (msg.message == WM_HOTKEY && (int)msg.wParam == HOTKEY_ID_TOGGLE_PROCESSING_MODE) {
                CycleProcessingMode();
                handled = true;
            }
        }

        /// <summary>
        /// Authoritative processing mode.
        /// 0 = EVLEREN Codec: normalized source values go through reconstruction,
        ///     priority logic, safety/limits, then ST layering as configured.
        /// 1 = Direct Telemetry: bypasses normalized-source reconstruction and
        ///     uses direct game/SimHub values for motion/slip/suspension/brake.
        /// </summary>
        public int ProcessingModeIndex
        {
            get { return _processingModeIndex; }
            set
            {
                // Any out-of-range value, negative or too high, falls back to Codec mode instead
                // of clamping to the nearest end.
                int v = NormalizeProcessingModeIndex(value);
                if (_processingModeIndex == v)
                {
                    return;
                }

                _processingModeIndex = v;

                // Every derived property is raised together, because checkbox and label bindings
                // depend on the same index.
                RaisePropertyChanged("ProcessingModeIndex");
                RaisePropertyChanged("ProcessingModeLabel");
                RaisePropertyChanged("ProcessingModeDescription");
                RaisePropertyChanged("IsCodecMode");
                RaisePropertyChanged("IsDirectTelemetryMode");
                RaisePropertyChanged("UseCoreCodec");
                RaisePropertyChanged("UseCoreAbsLock");
            }
        }

        public string ProcessingModeLabel
        {
            get
            {
                return IsDirectTelemetryMode ? "Direct Telemetry" : "EVLEREN Codec";
            }
        }

        public string ProcessingModeDescription
        {
            get
            {
                if (IsDirectTelemetryMode)
                {
                    return "Direct Telemetry: uses direct game/SimHub values only. EVLEREN reconstruction, fallback telemetry, ST shaping, and adaptive balancing are bypassed.";
                }

                return "EVLEREN Codec: uses normalized, reconstructed, and priority-aware haptic processing.";
            }
        }

        public bool IsDirectTelemetryMode
        {
            get { return ProcessingModeIndex == ProcessingModeDirectTelemetry; }
        }

        public bool IsCodecMode
        {
            get { return !IsDirectTelemetryMode; }
        }

        private static int NormalizeProcessingModeIndex(int value)
        {
            if (value < ProcessingModeCodec) return ProcessingModeCodec;
            if (value > ProcessingModeMax) return ProcessingModeCodec;
            return value;
        }

        private void CycleProcessingMode()
        {
            // Wraps around after the last mode, so with two modes each hotkey press switches
            // between Codec and Direct Telemetry.
            ProcessingModeIndex = (ProcessingModeIndex >= ProcessingModeMax)
                ? ProcessingModeCodec
                : ProcessingModeIndex + 1;
        }

        // Legacy bound properties retained as two-way checkbox adapters. New UI should use ProcessingModeIndex.
        public bool UseCoreCodec
        {
            get { return IsCodecMode; }
            // Unchecking selects Direct Telemetry. Any mode added later would only be reachable
            // through ProcessingModeIndex.
            set { ProcessingModeIndex = value ? ProcessingModeCodec : ProcessingModeDirectTelemetry; }
        }

        public bool UseCoreAbsLock
        {
            get { return UseCoreCodec; }
            // An alias for UseCoreCodec. Both bind to the same mode, so toggling either one
            // changes the other.
            set { UseCoreCodec = value; }
        }

        public string BuildVersionDisplay
        {
            get
            {
                return BuildVersion + " (" + BuildChannel + ")";
            }
        }


        // -------------------------------------------------
        // Edition helpers
        // -------------------------------------------------
        public bool IsPaidEdition
        {
            get
            {
                // Licensed state only. For premium features use PremiumActive.
                return IsLicenseValid;
            }
        }

        public bool IsFreeEdition
        {
            // Based on the license state alone. During a preview the user is still "free", and
            // that is what gates the preview logic.
            get { return !IsLicenseValid; }
        }

        public string EditionLabel
        {
            get
            {
                // UI label: Licensed edition name vs Free.
                return IsPaidEdition ? GetLicensedEditionName() : "Free";
            }
        }

        public string EditionBlurb
        {
            get
            {
                if (!IsPaidEdition)
                {
                    return "Unlicensed. Base effects enabled; premium tools are locked unless ST Premium preview is active.";
                }
                return GetLicensedEditionBlurb();
            }
        }

        // -------------------------------------------------
        // Demo Boost (free demo can start a 15-minute ST Premium preview)
        // -------------------------------------------------
        public bool IsDemoBoostActive
        {
            get
            {
                // Only an unlicensed user can have a preview. When a license becomes valid, any
                // remaining preview time is ignored.
                if (!IsFreeEdition) return false;
                return DateTime.UtcNow < _demoActiveUntilUtc;
            }
        }

        public bool CanActivateDemoBoost
        {
            get
            {
                if (!IsFreeEdition) return false;
                if (IsDemoBoostActive) return false;
                if (!_demoGameRunning) return false;
                // _demoNextEligibleUtc is set at activation, so this also blocks a new preview
                // while the current one is still running.
                if (DateTime.UtcNow < _demoNextEligibleUtc) return false;

                // Car must be basically stopped
                return _lastSpeedKmh < 3.0;
            }
        }

        public string DemoBoostStatusText
        {
            get
            {
                if (!IsFreeEdition) return string.Empty;

                DateTime now = DateTime.UtcNow;

                if (IsDemoBoostActive)
                {
                    // The clamp covers the moment between the IsDemoBoostActive check and reading
                    // the clock again. Minutes and Seconds give mm:ss, which is correct because
                    // the preview is shorter than an hour.
                    TimeSpan left = _demoActiveUntilUtc - now;
                    if (left.TotalSeconds < 0) left = TimeSpan.Zero;
                    return "ST Premium preview active: " +
                           left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00") + " remaining";
                }

                if (now < _demoNextEligibleUtc)
                {
                    TimeSpan cd = _demoNextEligibleUtc - now;
                    if (cd.TotalSeconds < 0) cd = TimeSpan.Zero;
                    // The cooldown can be longer than a day, so whole hours come from TotalHours.
                    // The Hours part would wrap at 24. Example: 1 day 2 h 30 m shows as "26h 30m".
                    int hours = (int)Math.Floor(cd.TotalHours);
                    int minutes = cd.Minutes;
                    return "ST Premium preview cooldown: " + hours.ToString() + "h " + minutes.ToString() + "m";
                }

                if (!_demoGameRunning)
                {
                    return "Start a game/session before starting the 15-minute ST Premium preview";
                }

                if (_lastSpeedKmh >= 3.0)
                {
                    return "Stop the car to start the 15-minute ST Premium preview";
                }

                return "Ready: 15-minute ST Premium preview available";
            }
        }

        // -------------------------------------------------
        // Toast helper props (Free vs Demo vs Licensed states)
        // -------------------------------------------------
        // ST Premium Preview toast: short pioneer headline + two-state status/detail

        public string StPremiumToastTitle
        {
            get
            {
                return "Pioneer: Free gets you driving. A license gives you control.";
            }
        }

        public string StPremiumToastStatusText
        {
            get
            {
                if (IsPaidEdition) return "STATUS: licensed / active";
                DateTime now = DateTime.UtcNow;
                if (IsDemoBoostActive) return "STATUS: preview active";
                if (now < _demoNextEligibleUtc) return "STATUS: preview used / cooldown";
                if (!_demoGameRunning) return "STATUS: preview requires game/session";
                if (_lastSpeedKmh >= 3.0) return "STATUS: preview requires car stopped";
                return "STATUS: inactive / preview available";
            }
        }

        public string StPremiumToastDetailText
        {
            get
            {
                if (IsPaidEdition)
                {
                    return "Licensed: advanced haptic controls are active. ST Tensioner also helps reduce the typical constant RPM buzz by making room for stronger cues.";
                }

                DateTime now = DateTime.UtcNow;
                if (IsDemoBoostActive)
                {
                    return "Preview active: compare the licensed control layer against the core haptics, including ST Tensioner buzz control and cue protection.";
                }
                if (now < _demoNextEligibleUtc)
                {
                    return "Preview used for this cooldown window. Add a license to keep the control layer available.";
                }
                if (!_demoGameRunning)
                {
                    return "Start a game/session before using preview. Activation is blocked until live telemetry is available.";
                }
                if (_lastSpeedKmh >= 3.0)
                {
                    return "Stop the car before starting the preview. Activation is blocked while moving so the test starts cleanly.";
                }
                return "Start a 15-minute preview to try the licensed control layer, including ST Tensioner cue protection and RPM-buzz control. Core haptics and Setup Assistant stay available without a license.";
            }
        }

        public string DemoBoostRemainingText
        {
            get
            {
                if (IsPaidEdition) return "Licensed: ST Premium active.";

                DateTime now = DateTime.UtcNow;

                if (IsDemoBoostActive)
                {
                    TimeSpan left = _demoActiveUntilUtc - now;
                    if (left.TotalSeconds < 0) left = TimeSpan.Zero;
                    return left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00") + " remaining";
                }

                if (now < _demoNextEligibleUtc)
                {
                    TimeSpan cd = _demoNextEligibleUtc - now;
                    if (cd.TotalSeconds < 0) cd = TimeSpan.Zero;
                    int hours = (int)Math.Floor(cd.TotalHours);
                    return "Next preview in " + hours.ToString() + "h " + cd.Minutes.ToString() + "m";
                }

                if (!_demoGameRunning)
                {
                    return "Preview requires game/session running.";
                }

                if (_lastSpeedKmh >= 3.0)
                {
                    return "Preview requires car stopped.";
                }

                return DemoBoostMinutes.ToString("00") + ":00 preview available.";
            }
        }

        public double DemoBoostProgressPercent
        {
            get
            {
                if (!IsDemoBoostActive) return 0.0;

                // The Max(1.0, ...) guard keeps the divisor from reaching zero if DemoBoostMinutes
                // were set to 0.
                double total = Math.Max(1.0, TimeSpan.FromMinutes(DemoBoostMinutes).TotalSeconds);
                double left = (_demoActiveUntilUtc - DateTime.UtcNow).TotalSeconds;
                if (left < 0) left = 0;
                // Clamps to 0..total. This way a clock change during a preview cannot push the bar
                // outside 0–100%. Example: 450 s left of 900 gives 50%.
                if (left > total) left = total;

                // Full bar at activation, decreasing to zero as the 15-minute preview expires.
                double pct = (left / total) * 100.0;
                return pct;
            }
        }

        public void ActivateDemoBoostPreview()
        {
            try
            {
                // All eligibility rules sit in CanActivateDemoBoost: unlicensed, no active
                // preview, a game running, cooldown over, and speed under 3 km/h. A call that
                // fails any of them does nothing.
                if (!CanActivateDemoBoost) return;

                DateTime now = DateTime.UtcNow;
                _demoActiveUntilUtc = now.AddMinutes(DemoBoostMinutes);
                // The cooldown starts at activation, not at expiry. So the time until the next
                // preview is DemoBoostCooldown measured from now, and the 15-minute preview uses
                // up part of it.
                _demoNextEligibleUtc = now.Add(DemoBoostCooldown);
                _demoLastSeenUtc = now;
                // Turns on the ST Tensioner so the preview shows a premium layer straight away.
                STTensionerEnabled = true;
                RaisePropertyChanged("STTensionerEnabled");

                // The state is saved before the UI refresh. This means a restart right after
                // activation cannot bring back the preview a second time.
                SaveDemoState();
                RefreshDemoRuntimeUi(now);
            }
            catch
            {
            }
        }

        // Legacy compatibility method: older UI/scripts can call ActivateDemoBoostOneHour,
        // but this now starts the 15-minute ST Premium preview.
        public void ActivateDemoBoostOneHour()
        {
            ActivateDemoBoostPreview();
        }

        private void RaiseDemoRuntimeUiChanged() {
            RaisePropertyChanged("IsDemoBoostActive");
            RaisePropertyChanged("CanActivateDemoBoost");
            RaisePropertyChanged("DemoBoostStatusText");
            RaisePropertyChanged("DemoBoostRemainingText");
            RaisePropertyChanged("DemoBoostProgressPercent");
            RaisePropertyChanged("StPremiumToastStatusText");
            RaisePropertyChanged("StPremiumToastDetailText");
            RaisePropertyChanged("PremiumActive");
        }

        /// <summary>
        /// Runs on every plugin tick. The full set of change notifications is raised only when the
        /// active, cooling or stopped state flips. Otherwise only the countdown text is refreshed:
        /// once per second while a preview is active, and every 5 seconds otherwise.
        /// </summary>
        private void RefreshDemoRuntimeUi(DateTime nowUtc) {
            // MinValue marks "never set", so a default field can never count as an active preview
            // or a cooldown.
            bool active = (_demoActiveUntilUtc != DateTime.MinValue && nowUtc < _demoActiveUntilUtc);
            bool cooling = (_demoNextEligibleUtc != DateTime.MinValue && nowUtc < _demoNextEligibleUtc);
            // Uses the same 3.0 km/h threshold as CanActivateDemoBoost, so a change in the stopped
            // state updates the activation button.
            bool stopped = _lastSpeedKmh < 3.0;

            if (active != _demoStatusLastActive ||
                cooling != _demoStatusLastCoolingDown ||
                stopped != _demoStatusLastStopped) {
                _demoStatusLastActive = active;
                _demoStatusLastCoolingDown = cooling;
                _demoStatusLastStopped = stopped;
                _demoStatusTextNextUiUtc = nowUtc + (active ? TimeSpan.FromSeconds(1.0) : TimeSpan.FromSeconds(5.0));
                // Returns straight after a state flip. The full notification already includes the
                // text properties, so the heartbeat would be a duplicate.
                RaiseDemoRuntimeUiChanged();
                return;
            }

            if (nowUtc < _demoStatusTextNextUiUtc) {
                return;
            }

            _demoStatusTextNextUiUtc = nowUtc + (active ? TimeSpan.FromSeconds(1.0) : TimeSpan.FromSeconds(5.0));
            RaisePropertyChanged("DemoBoostStatusText");
            RaisePropertyChanged("DemoBoostRemainingText");
            RaisePropertyChanged("DemoBoostProgressPercent");
            RaisePropertyChanged("StPremiumToastStatusText");
            RaisePropertyChanged("StPremiumToastDetailText");
        }

        private void UpdateDemoRuntimeStatus(DateTime nowUtc)
        {
            try
            {
                // Licensed users have no preview state, so nothing is tracked or saved for them.
                if (!IsFreeEdition)
                {
                    return;
                }

                // If the computer clock jumps backwards a long way, do not let an old preview timer pop back into range.
                // This is not perfect anti-cheat, but it removes the cheap clock rollback abuse.
                if (_demoLastSeenUtc != DateTime.MinValue && nowUtc < _demoLastSeenUtc.AddMinutes(-5))
                {
                    _demoActiveUntilUtc = DateTime.MinValue;
                    _demoNextEligibleUtc = nowUtc.Add(DemoClockRollbackLock);
                    _demoLastSeenUtc = nowUtc;

                    SaveDemoState();
                    RefreshDemoRuntimeUi(nowUtc);

                    return;
                }

                // The last-seen time is only updated after the rollback check. Updating it first
                // would let the check compare the current time with itself.
                _demoLastSeenUtc = nowUtc;

                // A preview that has expired is cleared to MinValue and saved once. The MinValue
                // test stops this branch from saving again on every later tick.
                if (_demoActiveUntilUtc != DateTime.MinValue && nowUtc >= _demoActiveUntilUtc)
                {
                    _demoActiveUntilUtc = DateTime.MinValue;
                    SaveDemoState();
                    RefreshDemoRuntimeUi(nowUtc);
                }
                else
                {
                    RefreshDemoRuntimeUi(nowUtc);
                }
            }
            catch
            {
            }
        }

        public string LicenseKey
        {
            get { return _licenseKey; }
            set
            {
                // The key is trimmed before comparing, so pasting the same key with extra
                // whitespace does not reset the license.
                string v = (value ?? "").Trim();
                if (_licenseKey == v)
                {
                    return;
                }

                _licenseKey = v;
                // Saves the key and then resets the license state. Any edit to the key needs a new
                // online check before premium unlocks.
                SaveLicenseKey();
                ResetLicenseStateAfterKeyEdit();
                RaisePropertyChanged("LicenseKey");
                RaisePropertyChanged("CanValidateLicense");
            }
        }

        public bool IsLicenseValid
        {
            // Both the flag and an expiry still in the future are needed. The license lapses by
            // itself at _licenseValidUntilUtc without any tick having to clear it.
            get { return _licenseValid && DateTime.UtcNow < _licenseValidUntilUtc; }
        }

        public bool CanValidateLicense
        {
            get { return !_licenseChecking && !string.IsNullOrWhiteSpace(_licenseKey); }
        }

        public string LicenseStatusText
        {
            get { return _licenseStatusText; }
        }


        // -------------------------------------------------
        // Paid registration key
        // -------------------------------------------------
        private bool _licenseChecking = false;
        private bool _licenseValid = false;
        private const string DemoStateFileName = "demo_state_v1.dat";
        private const string LicenseKeyFileName = "license_key.txt";
        private const string LicenseCacheFileName = "license_cache_v1.dat";
        private const string LicenseInstanceFileName = "license_instance_v1.dat";
        private const string LicenseActivationMarkerFileName = "license_activated_v1.dat";


        // -------------------------------------------------
        // Update notifier
        // -------------------------------------------------
        private bool _updateAvailable = false;
        private string _releaseNotesUrl = null;
        private bool _isArchived = false;


        // ------------------------------
        // Settings UI <-> Plugin bindings
        // ------------------------------

        // Debug logging
        private bool _debugMode = false;
        private StreamWriter _debugWriter = null;
        private StreamWriter _debugJsonWriter = null;
        private bool _debugHeaderWritten = false;
        private DateTime _debugSessionStartUtc = DateTime.MinValue;
        private int _debugLogLineCount = 0;
        /// <summary>
        /// The diagnostic log is flushed every 60 lines to limit how often it writes to disk.
        /// </summary>
        private const int DiagnosticLogFlushEveryLines = 60;

        // Tyre slip diagnostic logging (manual)
        private bool _tyreSlipLogging = false;
        private StreamWriter _slipLogWriter = null;
        private bool _slipLogHeaderWritten = false;

        private DateTime _slipLogSessionStartUtc = DateTime.MinValue;
        private int _slipLogLineCount = 0;
        /// <summary>
        /// Caps the manual slip log at 200000 lines to bound its file size.
        /// </summary>
        private const int SlipLogMaxLines = 200000;

        // Suspension / road instrumentation logging (manual)
        private bool _suspensionLogging = false;
        private StreamWriter _suspLogWriter = null;
        private bool _suspLogHeaderWritten = false;

        private DateTime _suspLogSessionStartUtc = DateTime.MinValue;
        private int _suspLogLineCount = 0;
        private const int SuspLogMaxLines = 200000;

        // Replay / seek diagnostic logging (manual)
        // -------------------------------------------------
        private bool _replayLogging = false;
        private StreamWriter _replayLogWriter = null;
        private bool _replayLogHeaderWritten = false;

        private DateTime _replayLogSessionStartUtc = DateTime.MinValue;
        private int _replayLogLineCount = 0;
        private const int ReplayLogMaxLines = 200000;

        // -------------------------------------------------
        // Global settings auto-save
        //
        // Some controls bind directly to plugin properties without explicit save calls.
        // Save that global state periodically only when it changes, so normal setting
        // changes survive restarts without writing the global file every tick.
        // -------------------------------------------------
        private GlobalSettingsSnapshot _lastSavedGlobalSettings;
        /// <summary>
        /// Global settings are compared with the last snapshot at most every 2 seconds, and written
        /// only when they differ.
        /// </summary>
        private const double GlobalSaveIntervalSeconds = 2.0;

        private PerGameSettingsSnapshot _lastSavedPerGameSettings;
        private const double PerGameSaveIntervalSeconds = 5.0;

        // ------------------------------
        // External game/telemetry inputs (normalized where noted)
        // ------------------------------
        private double _rpmNorm = 0.0;          // 0..1 typical (engine rpm normalized)
        private double _speedNorm = 0.0;        // 0..1 typical

        private double _throttle = 0.0;         // 0..1
        private double _brake = 0.0;            // 0..1
        private double _handbrake = 0.0;        // 0..1
        private double _clutch = 0.0;           // 0..1

        private double _tyreFL = 0.0;           // 0..1 typical (set outside; not usually supported on all sims)
        private double _tyreFR = 0.0;           // 0..1 typical
        private double _tyreRL = 0.0;           // 0..1 typical
        private double _tyreRR = 0.0;           // 0..1 typical

        // ------------------------------
        // Unified tyre slip vibration engine (mechanical)
        // ------------------------------
        private double _tyreFront = 0.0;        // output gain applied to front slip/wheel packets
        private double _tyreRear = 0.0;         // output gain applied to rear slip/wheel packets
        private double _tyresAll = 0.0;         // shared/global tyre response envelope
        private bool _tyresInitialized = false;

        // ------------------------------
        // Road feel (unified surface texture + eating pulses)
        // ------------------------------
        private double _surgeNorm = 0.0;        // 0..1 output intensity for RoadSurge channel
        private double _swayNorm = 0.0;         // 0..1 output intensity for RoadSway channel
        private double _heaveNorm = 0.0;        // 0..1 output intensity for RoadHeave channel
        private bool _roadInitialized = false;

        private double _slipFL = 0.0;
        private double _slipFR = 0.0;
        private double _slipRL = 0.0;
        private double _slipRR = 0.0;

        // Direct-mode separated contributions.
        private double _directSlipFrontIntensity = 0.0;
        private double _directSlipRearIntensity = 0.0;

        // Slip reconstruction state (front and rear are tracked independently)

        // Front wheel group
        private double _slipBaseFront = 0.020;      // slow-learning baseline for front wheels
        private double _slipMaxFront = 0.040;       // peak memory with slow decay (front wheels)
        private double _slipEnvFront = 0.0;         // smoothed output envelope (front wheels)
        private double _slipDriveFront = 0.0;       // latest computed front drive signal
        private double _slipLastSpinFront = 0.0;    // last front speed-based spin (optional)
        private double _slipJitterFront = 1.0;      // front sensing health (1 = good, 0 = bad)

        // Rear wheel group
        private double _slipBaseRear = 0.020;      // slow-learning baseline for rear wheels
        private double _slipMaxRear = 0.040;       // peak memory with slow decay (rear wheels)
        private double _slipEnvRear = 0.0;         // smoothed output envelope (rear wheels)
        private double _slipDriveRear = 0.0;       // latest computed rear drive signal
        private double _slipLastSpinRear = 0.0;    // last rear speed-based spin (optional)
        private double _slipJitterRear = 1.0;      // rear sensing health (1 = good, 0 = bad)

        // Final slip vibration outputs (what other modules read)
        private double _slipFrontIntensity = 0.0;
        private double _slipRearIntensity = 0.0;

        private double _engTyresFrontEnv = 0.0;   // front-wheel grip-loss envelope
        private double _engTyresRearEnv = 0.0;    // rear-wheel grip-loss envelope

        private double _engTyresFront = 0.0;      // front ENG_TYRES intensity (0..1)
        private double _engTyresRear = 0.0;       // rear  ENG_TYRES intensity (0..1)

        private double _scrubFrontEnv = 0.0;
        private double _scrubRearEnv = 0.0;

        // Steering (0..1). Used by road-feel effects to make vibrations more noticeable in corners.
        private double _steerNorm = 0.0;

        // Steering direction (-1..+1).
        private double _steerNormSigned = 0.0;

        // Steering string layer (derived from steering input + optional wheel angular speed)
        private double _steerString = 0.0;

        // Road feel strengths, front and rear.
        private double _roadFeelFront = 0.0;
        private double _roadFeelRear = 0.0;

        // ------------------------------
        // Suspension patterns (Listen-Label: SUSP_LOAD_FRONT/SUSP_LOAD_REAR)
        // ------------------------------
        private double _suspFLIntensity = 0.0;
        private double _suspFRIntensity = 0.0;
        private double _suspRLIntensity = 0.0;
        private double _suspRRIntensity = 0.0;

        private double _suspVibrationFront = 0.0;
        private double _suspVibrationRear = 0.0;

        private double _suspImpactFront = 0.0;
        private double _suspImpactRear = 0.0;

        private double _suspVibrationFL = 0.0;
        private double _suspVibrationFR = 0.0;
        private double _suspVibrationRL = 0.0;
        private double _suspVibrationRR = 0.0;

        private double _suspImpactFL = 0.0;
        private double _suspImpactFR = 0.0;
        private double _suspImpactRL = 0.0;
        private double _suspImpactRR = 0.0;

        // Debug/log-only suspension state.
        private double _suspTravelMagEnv = 0.0;
        private double _suspDampMagEnv = 0.0;

        // Raw telemetry support.
        private double _wheelSpeedFLKmh = 0.0;
        private double _wheelSpeedFRKmh = 0.0;
        private double _wheelSpeedRLKmh = 0.0;
        private double _wheelSpeedRRKmh = 0.0;
        private double _wheelAngularSpeedFL = 0.0;
        private double _wheelAngularSpeedFR = 0.0;
        private double _wheelAngularSpeedRL = 0.0;
        private double _wheelAngularSpeedRR = 0.0;
        private double _wheelLoadFL = 0.0;
        private double _wheelLoadFR = 0.0;
        private double _wheelLoadRL = 0.0;
        private double _wheelLoadRR = 0.0;
        private double _suspTravelRawFL = 0.0;
        private double _suspTravelRawFR = 0.0;
        private double _suspTravelRawRL = 0.0;
        private double _suspTravelRawRR = 0.0;
        private double _suspDamperRawFL = 0.0;
        private double _suspDamperRawFR = 0.0;
        private double _suspDamperRawRL = 0.0;
        private double _suspDamperRawRR = 0.0;

        // ------------------------------
        // Surface / telemetry quality layer (payload protection)
        // ------------------------------
        private double _stBalancerSuspActivity = 0.0;
        private double _stBalancerAllActivity = 0.0;
        private double _stBalancerScrubActivity = 0.0;
        private double _stBalancerEngTyresActivity = 0.0;
        private double _stBalancerRoadActivity = 0.0;
        private double _stBalancerBrakeActivity = 0.0;
        private double _stBalancerABSActivity = 0.0;
        private double _stBalancerTCActivity = 0.0;
        private double _stBalancerDriveActivity = 0.0;

        // Generic bundled-effect support/protection metadata.
        private double _surfaceGrain = 0.0;
        private double _surfaceHarshness = 0.0;
        private double _surfaceImpactBias = 0.0;
        private double _suspLoadFrontEnv = 0.0;
        private double _suspLoadRearEnv = 0.0;
        private double _suspLoadFrontEventEnv = 0.0;
        private double _suspLoadRearEventEnv = 0.0;
        private double _surfaceLoadFrontEnv = 0.0;
        private double _surfaceLoadRearEnv = 0.0;
        private double _gripBudgetFront = 0.0;
        private double _gripBudgetRear = 0.0;

        private double _brakeFeelFront = 0.0;
        private double _brakeFeelRear = 0.0;
        private double _brakeLockFront = 0.0;
        private double _brakeLockRear = 0.0;

        // TC (Traction Control) engagement layer (per-axle, hold-extended)
        private double _tcFrontEnv = 0.0;
        private double _tcRearEnv = 0.0;

        // CLUTCH layer
        private double _clutchFreeEnv = 0.0;
        private double _clutchOverRevEnv = 0.0;

        // Manual gearbox layer.
        private double _gearShiftLowThunk = 0.0;
        private double _shiftSweetSpotEnv = 0.0;
        private double _revLimiterEnv = 0.0;

        private double _drivetrainFront = 0.0;
        private double _drivetrainRear = 0.0;
        private double _drivetrainRpmPhase = 0.0;
        private double _drivetrainLimiterContact = 0.0;
        private double _drivetrainShiftOverlay = 0.0;

        // =========================================================
        // ST Tensioner layer fields
        private System.Timers.Timer _setupPulseExportRefreshTimer;

        // Final duck factor: 1.0 = no ST Tensioner reduction; <1.0 = buzz reduced
        private double _stTensionerDuckFactor = 1.0;

        // ST Tensioner per-category event observers (0..1).
        private double _stTensionerTextureGain = 0.0;
        private double _stTensionerOscGain = 0.0;
        private double _stTensionerETGain = 0.0;
        private double _stTensionerShiftGain = 0.0;
        private double _stTensionerBrakeGain = 0.0;
        private double _stTensionerImpactGain = 0.0;

        // =========================================================
        // ST Tensioner Full Hero Override — raw observer state
        // =========================================================
        private double _stTensionerHeroETRaw = 0.0;
        private double _stTensionerHeroShiftRaw = 0.0;
        private double _stTensionerHeroBrakeRaw = 0.0;
        private double _stTensionerHeroImpactRaw = 0.0;
 
        // Composite (max-of-all) hero observer
        private double _stTensionerHeroCompositeRaw = 0.0;

        // Enveloped hero state.
        private double _stTensionerHeroETEnv = 0.0;
        private double _stTensionerHeroShiftEnv = 0.0;
        private double _stTensionerHeroBrakeEnv = 0.0;
        private double _stTensionerHeroImpactEnv = 0.0;
        private double _stTensionerHeroCompositeEnv = 0.0;

        // Hero Override Promotion diagnostics (log/debug only).
        private double _stTensionerHeroPromoteDbg = 0.0;
        private double _stTensionerWeightETDbg = 0.0;
        private double _stTensionerWeightShiftDbg = 0.0;
        private double _stTensionerWeightBrakeDbg = 0.0;
        private double _stTensionerWeightImpactDbg = 0.0;
        private double _stTensionerHeroETWeighted = 0.0;
        private double _stTensionerHeroShiftWeighted = 0.0;
        private double _stTensionerHeroBrakeWeighted = 0.0;
        private double _stTensionerHeroImpactWeighted = 0.0;
 
        // Per-category calculated Hero gains after full hero promotion.
        private double _stTensionerETGainCalc = 0.0;
        private double _stTensionerShiftGainCalc = 0.0;
        private double _stTensionerBrakeGainCalc = 0.0;
        private double _stTensionerImpactGainCalc = 0.0;

        // ================================
        // Motion Models (unified Models Layer)
        // ================================

        // Ports of Surge/Sway/Heave public inputs (written by motion refresh path)
        private double _motionSurge = 0.0;
        private double _motionSway  = 0.0;
        private double _motionHeave = 0.0;
  
        private double _chassisLoadIntensity = 0.0;
        private double _chassisLoadFrontIntensity = 0.0;
        private double _chassisLoadRearIntensity = 0.0;
        private double _chassisLoadLeftIntensity = 0.0;
        private double _chassisLoadRightIntensity = 0.0;
        private double _chassisLoadTensionPhase = 0.0;
        private double _chassisLoadFrequencyHz = 0.0;

        private double _gearShiftEnv = 0.0;      // shared engage envelope for key-in / settle
        private double _gearShiftFwdKick = 0.0;  // forward RPM-spike kick
        private double _gearShiftBackKick = 0.0; // shared backward/closure kick
        private double _gearShiftGrindEnv = 0.0; // continuous missed-shift grind envelope

        // Final engine effect outputs.
        private double _engineFrontIntensity = 0.0;
        private double _engineRearIntensity = 0.0;

        // =========================================================
        // Load Compensator Auto-Start (saved plugin settings)
        // =========================================================

        private bool _autoStartLastGameRunning = false;
        private bool _autoStartUiReady = false;
        private bool _autoStartLoadingRows = false;
        private AutoStartRow _autoStartSelectedRow = null;

        #region Web license validation (Lemon Squeezy)

        /// <summary>
        /// Chooses between the activate and validate endpoints, then mirrors the outcome into the
        /// licensed state, the cached files and the status text. Activate is used only when there
        /// is neither a stored instance id nor a local activation marker for the current key. This
        /// keeps a seat from being used up again on every check. A blank key returns false after a
        /// full reset and makes no request.
        /// </summary>
        async Task<bool> ValidateLicenseOnlineAsync()
        {
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                // Empty/blank key is treated as a clean logout/reset.
                ResetLicenseStateAfterKeyEdit();
                return false;
            }

            try
            {
                // The instance id may not be loaded yet on the first check after startup. Loading
                // it from disk here stops an already activated key from going down the activate
                // path a second time.
                if (string.IsNullOrWhiteSpace(_licensedInstanceId))
                {
                    LoadLicenseInstanceState();
                }

                string trimmedKey = _licenseKey.Trim();
                bool hasInstance = !string.IsNullOrWhiteSpace(_licensedInstanceId);
                bool hasActivationMarker = HasLocalActivationMarkerForCurrentKey();
                // Example: no instance id and no marker means activate. A marker but no instance
                // id means validate without instance_id. An instance id with or without a marker
                // means validate with instance_id.
                bool useActivate = !hasInstance && !hasActivationMarker;

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    // Caps the wait on each request at 15 seconds. A timeout throws and ends up in
                    // the catch below, which falls back to the cached state.
                    client.Timeout = TimeSpan.FromSeconds(15);

                    string url;
                    Dictionary<string, string> values;

                    if (useActivate)
                    {
                        // First-time activation consumes a Lemon Squeezy device/seat.
                        url = "https://api.lemonsqueezy.com/v1/licenses/activate";
                        values = new Dictionary<string, string>
                        {
                            { "license_key", trimmedKey },
                            { "instance_name", BuildLicenseInstanceName() }
                        };
                    }
                    else
                    {
                        // Validate-only path after the key has already been activated.
                        url = "https://api.lemonsqueezy.com/v1/licenses/validate";
                        values = new Dictionary<string, string>
                        {
                            { "license_key", trimmedKey }
                        };
                        if (hasInstance)
                        {
                            values["instance_id"] = _licensedInstanceId;
                        }
                    }

                    var content = new System.Net.Http.FormUrlEncodedContent(values);

                    // The HTTP status code is never checked. The result depends only on the JSON
                    // fields read from the body, so an error response whose body lacks the
                    // expected true flag counts as a failure.
                    var resp = await client.PostAsync(url, content);
                    string body = await resp.Content.ReadAsStringAsync();

                    // Activation returns activated=true; validation returns valid=true.
                    bool ok = false;
                    // Each endpoint reports success in a different field. A missing or unparsable
                    // field gives null, and null is treated as failure.
                    if (useActivate)
                    {
                        bool? activated = ExtractBoolField(body, "activated");
                        ok = activated.HasValue && activated.Value;
                    }
                    else
                    {
                        bool? valid = ExtractBoolField(body, "valid");
                        ok = valid.HasValue && valid.Value;
                    }

                    if (ok)
                    {
                        // Save key (normalise) so user paste works first time
                        _licenseKey = trimmedKey;
                        SaveLicenseKey();

                        _licenseValid = true;
                        // The expiry comes from the response body. IsLicenseValid also checks this
                        // time, so a past or minimum value keeps the license inactive even though
                        // _licenseValid is true.
                        _licenseValidUntilUtc = GetLicenseValidUntilFromJson(body);
                        _licenseLastCheckedUtc = DateTime.UtcNow;
                        ApplyLicensedMetaFromJson(body);

                        // An instance id from the response replaces the stored one. If an
                        // activation succeeds but returns no id, the stored id is cleared so that
                        // a stale one is not sent on later validations.
                        string activatedInstance = ExtractLicenseInstanceId(body);
                        if (!string.IsNullOrWhiteSpace(activatedInstance))
                        {
                            _licensedInstanceId = activatedInstance.Trim();
                            SaveLicenseInstanceState();
                        }
                        else if (useActivate)
                        {
                            ClearLicenseInstanceState();
                        }

                        // The marker is written on every success, on the validate path too. It
                        // lets later checks keep to validate even when the instance file is
                        // missing.
                        SaveLocalActivationMarker();
                        SaveLicenseCache();

                        string name = GetLicensedEditionName();
                        // A blank or generic edition name gets the plain message, so the text
                        // never reads "License active: Licensed".
                        SetLicenseStatus(string.IsNullOrWhiteSpace(name) || name == "Licensed" ? "License active." : "License active: " + name);
                        RaiseLicenseUiStateChanged();

                        return true;
                    }
                    else
                    {
                        // Online returned invalid (or unusable) - clear premium state
                        ClearLicensedState(false);

                        // Extract "error" if present for UI
                        string err = ExtractStringField(body, "error");
                        if (string.IsNullOrWhiteSpace(err))
                        {
                            if (useActivate)
                            {
                                err = "Activation failed. Check key or seat limit.";
                            }
                            else if (hasInstance)
                            {
                                err = "Validation failed. Please check the stored activation.";
                            }
                            else
                            {
                                err = "Validation failed. Please check the license key.";
                            }
                        }

                        SetLicenseStatus(err);
                        RaiseLicenseUiStateChanged();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network/API error: fall back to a still-valid cached license state.
                if (TryRestoreCachedLicenseState(true))
                {
                    SetLicenseStatus("License active");
                    RaiseLicenseUiStateChanged();
                    return true;
                }

                ClearLicensedState(false);
                SetLicenseStatus("Connection error: " + ex.Message);
                RaiseLicenseUiStateChanged();
                return false;
            }
        }

        /// <summary>
        /// This is async void, so it is fire-and-forget from UI callers and must not let an
        /// exception escape. That is why every path is wrapped in the try block. _licenseChecking
        /// guards against overlapping checks, and CanValidateLicense reflects that guard to the UI.
        /// </summary>
        public async void ValidateLicenseNow()
        {
            if (_licenseChecking) return;

            // Empty/blank key means validate should be a clean Stop Validation path.
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                ResetLicenseStateAfterKeyEdit();
                return;
            }

            _licenseChecking = true;
            SetLicenseStatus("Checking...");
            RaisePropertyChanged("CanValidateLicense");

            try
            {
                bool ok = await ValidateLicenseOnlineAsync();
                if (!ok)
                {
                    // ValidateLicenseOnlineAsync may already have set a specific error. The status
                    // is overwritten only when a license is still valid, or when the text is empty
                    // or still the "Checking..." placeholder.
                    if (IsLicenseValid)
                    {
                        SetLicenseStatus("License active");
                    }
                    else if (string.IsNullOrWhiteSpace(_licenseStatusText) ||
                             _licenseStatusText.StartsWith("Checking", StringComparison.OrdinalIgnoreCase))
                    {
                        SetLicenseStatus("License invalid or unreachable");
                    }
                }

                RaiseLicenseUiStateChanged();
            }
            catch
            {
                // Unexpected error: fall back to a still-valid cached license state.
                if (TryRestoreCachedLicenseState(true))
                {
                    SetLicenseStatus("License active");
                }
                else
                {
                    SetLicenseStatus("License check failed");
                }
                RaiseLicenseUiStateChanged();
            }
            finally
            {
                // Runs on every path, so the button is re-enabled after a success, a failure or an
                // unexpected exception.
                _licenseChecking = false;
                RaisePropertyChanged("CanValidateLicense");
            }
        }

        private void SetLicenseStatus(string s)
        {
            // Null is stored as an empty string, so the string checks in ValidateLicenseNow can
            // rely on a non-null value.
            _licenseStatusText = s ?? "";
            RaisePropertyChanged("LicenseStatusText");
        }

        #endregion
    }
}
