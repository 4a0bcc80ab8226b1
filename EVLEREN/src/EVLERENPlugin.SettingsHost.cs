/*
 * Exposes the plugin's bindable status values, its settings page and the state of the current
 * game's tuning profile to SimHub. The settings page is a host that first shows a loading text and
 * builds the real settings control on a timer tick after the host is loaded; unloading tears that
 * control down and resets the host, so each later showing builds a new one. The profile label and
 * flags compare a snapshot of the current per-game settings against the last saved snapshot and
 * the factory defaults. The logging switches close their writers when turned off.
 */
using EVLEREN.Core;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace EVLEREN
{
    public partial class EVLERENPlugin : IPlugin, IDataPlugin, IWPFSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Each of these status setters raises PropertyChanged on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public string LatestVersion
        {
            get { return _latestVersion; }
            private set { _latestVersion = value; RaisePropertyChanged("LatestVersion"); }
        }

        public bool UpdateAvailable
        {
            get { return _updateAvailable; }
            private set { _updateAvailable = value; RaisePropertyChanged("UpdateAvailable"); }
        }

        public string ReleaseNotesUrl
        {
            get { return _releaseNotesUrl; }
            private set { _releaseNotesUrl = value; RaisePropertyChanged("ReleaseNotesUrl"); }
        }

        public string ChannelStatus
        {
            get { return _channelStatus; }
            private set { _channelStatus = value; RaisePropertyChanged("ChannelStatus"); }
        }

        public bool IsArchived
        {
            get { return _isArchived; }
            private set { _isArchived = value; RaisePropertyChanged("IsArchived"); }
        }

        /// <summary>
        /// If building the host throws, the user sees a text control with the exception message
        /// rather than a failed settings page.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            try
            {
                return CreateDeferredSettingsHost();
            }
            catch (Exception ex)
            {
                return CreateSettingsFallbackControl(ex);
            }
        }

        private Control CreateDeferredSettingsHost()
        {
            UserControl host = new UserControl();
            TextBlock placeholder = new TextBlock
            {
                Text = "Loading EVLEREN...",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(16),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            host.Content = placeholder;

            // These locals are captured and shared by the Loaded, Unloaded and Tick delegates:
            // created stops a second build in the same showing, and cancelled stops a build after
            // the host has unloaded.
            bool cancelled = false;
            bool created = false;
            DispatcherTimer timer = null;
            // Declared as null first so the delegates can refer to the handler, letting it detach
            // itself and letting the unload handler attach it again.
            System.Windows.RoutedEventHandler loadedHandler = null;

            System.Windows.RoutedEventHandler unloadedHandler = null;
            // Unloading may happen before the timer fires; setting cancelled makes a pending tick
            // do nothing, and the current control is told to shut down before the reference is
            // dropped. The placeholder then goes back and Loaded is attached again, so the next
            // showing builds a fresh control.
            unloadedHandler = delegate
            {
                cancelled = true;
                try { if (timer != null) timer.Stop(); } catch { }
                try
                {
                    EVLERENSettingsControl current = _settingsControl as EVLERENSettingsControl;
                    if (current != null) current.PrepareForHostShutdown();
                }
                catch { }
                _settingsControl = null;
                created = false;
                host.Content = placeholder;
                try { host.Loaded -= loadedHandler; host.Loaded += loadedHandler; } catch { }
            };
            host.Unloaded += unloadedHandler;

            loadedHandler = delegate
            {
                // Detaching means a repeated Loaded event while the control is shown starts no
                // extra timer; only an unload attaches the handler again. Resetting cancelled
                // clears the flag left by an earlier unload.
                try { host.Loaded -= loadedHandler; } catch { }
                cancelled = false;

                try
                {
                    // ContextIdle priority plus the 250 ms interval delay construction until the
                    // dispatcher has handled higher-priority work, so the loading text can appear
                    // first.
                    timer = new DispatcherTimer(DispatcherPriority.ContextIdle, host.Dispatcher);
                    timer.Interval = TimeSpan.FromMilliseconds(250.0);
                    timer.Tick += delegate
                    {
                        // Stopping on the first tick makes the timer a one-shot.
                        try { timer.Stop(); } catch { }
                        if (cancelled || created) return;
                        // Set before construction, so a constructor that throws is not retried
                        // within the same showing; the fallback text stays until the host is
                        // unloaded and loaded again.
                        created = true;

                        try
                        {
                            EVLERENSettingsControl control = new EVLERENSettingsControl(this);
                            // Kept in the field so the unload handler can call
                            // PrepareForHostShutdown on it.
                            _settingsControl = control;
                            host.Content = control;
                        }
                        catch (Exception ex)
                        {
                            host.Content = CreateSettingsFallbackControl(ex);
                        }
                    };
                    timer.Start();
                }
                catch (Exception ex)
                {
                    host.Content = CreateSettingsFallbackControl(ex);
                }
            };
            host.Loaded += loadedHandler;

            return host;
        }

        /// <summary>
        /// With a null exception the message reads "Unknown error".
        /// </summary>
        private static Control CreateSettingsFallbackControl(Exception ex)
        {
            return new UserControl
            {
                Content = new TextBlock
                {
                    Text = "EVLEREN could not create its settings UI. Restart SimHub and check the EVLEREN install files.\n\n" + (ex != null ? ex.Message : "Unknown error"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(16)
                }
            };
        }

        /// <summary>
        /// These two properties only forward to the ST strength values and raise no change
        /// notification of their own.
        /// </summary>
        public double SthAutoBalancerStrength
        {
            get { return STBalancerStrength; }
            set { STBalancerStrength = value; }
        }

        public double SthTSLearnerStrength
        {
            get { return STLearnerStrength; }
            set { STLearnerStrength = value; }
        }

        public bool UseBaselineMix { get; set; }

        public bool CaptureBaselineMixNow { get; set; }

        /// <summary>
        /// The dirty check comes first, so a profile that is both customised and unsaved reads
        /// "tuning modified". For example, a saved snapshot that differs from the factory defaults,
        /// with no edits since saving, gives "game : custom tuning active". If capturing or
        /// comparing the snapshots throws, only the game id is shown.
        /// </summary>
        public string ActiveGameProfileLabel
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentGameId))
                    return "(no telemetry yet)";

                try
                {
                    if (IsCurrentProfileDirty || UiLocalOnlyDetailTuningDirty)
                        return _currentGameId + " : tuning modified";
                    else if (IsCurrentProfileCustomTuningActive)
                        return _currentGameId + " : custom tuning active";
                    else
                        return _currentGameId + " : using defaults";
                }
                catch
                {
                    return _currentGameId;
                }
            }
        }

        /// <summary>
        /// Compares the live settings with the factory defaults, so unsaved edits count here.
        /// </summary>
        public bool IsCurrentProfileModified
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentGameId))
                    return false;

                PerGameSettingsSnapshot cur = CaptureCurrentPerGameSettings();
                return !PerGameSettingsEqual(cur, _factoryDefaults);
            }
        }

        /// <summary>
        /// Prefers the last saved snapshot, so unsaved edits do not count once something has been
        /// saved; with no saved snapshot it falls back to the live settings.
        /// </summary>
        public bool IsCurrentProfileCustomTuningActive
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentGameId))
                    return false;

                PerGameSettingsSnapshot active = _lastSavedPerGameSettings ?? CaptureCurrentPerGameSettings();
                return !PerGameSettingsEqual(active, _factoryDefaults);
            }
        }

        /// <summary>
        /// The UI-only flag wins before any snapshot is taken. With no saved snapshot, differences
        /// in the live settings never count as dirty.
        /// </summary>
        public bool IsCurrentProfileDirty
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentGameId))
                    return false;

                if (UiLocalOnlyDetailTuningDirty)
                    return true;

                if (_lastSavedPerGameSettings == null)
                    return false;

                PerGameSettingsSnapshot cur = CaptureCurrentPerGameSettings();
                return !PerGameSettingsEqual(cur, _lastSavedPerGameSettings);
            }
        }

        public bool UiLocalOnlyDetailTuningDirty { get; private set; }

        /// <summary>
        /// Setting the same value again returns early and raises nothing. Otherwise the four
        /// getters that read this flag are announced again, so bound text and indicators refresh.
        /// </summary>
        public void SetUiLocalOnlyDetailTuningDirty(bool dirty)
        {
            if (UiLocalOnlyDetailTuningDirty == dirty)
                return;

            UiLocalOnlyDetailTuningDirty = dirty;
            RaisePropertyChanged("ActiveGameProfileLabel");
            RaisePropertyChanged("IsCurrentProfileModified");
            RaisePropertyChanged("IsCurrentProfileCustomTuningActive");
            RaisePropertyChanged("IsCurrentProfileDirty");
        }

        /// <summary>
        /// Only the change to false has an effect here, closing the debug writers; turning it on
        /// opens nothing in this setter, and no PropertyChanged is raised.
        /// </summary>
        public bool DebugMode
        {
            get { return _debugMode; }
            set
            {
                if (_debugMode == value)
                    return;
                _debugMode = value;
                if (!_debugMode)
                    CloseDebugLogWriters();
            }
        }

        /// <summary>
        /// Same pattern as DebugMode: switching off closes the slip log writer, and setting the
        /// current value again does nothing.
        /// </summary>
        public bool TyreSlipLogging
        {
            get { return _tyreSlipLogging; }
            set
            {
                if (_tyreSlipLogging == value)
                    return;
                _tyreSlipLogging = value;
                if (!_tyreSlipLogging)
                    CloseSlipLogWriter();
            }
        }

        /// <summary>
        /// Switching off closes the suspension log writer; repeating the current value is ignored.
        /// </summary>
        public bool SuspensionLogging
        {
            get { return _suspensionLogging; }
            set
            {
                if (_suspensionLogging == value)
                    return;
                _suspensionLogging = value;
                if (!_suspensionLogging)
                    CloseSuspensionLogWriter();
            }
        }

        /// <summary>
        /// Switching off closes the replay log writer; repeating the current value is ignored.
        /// </summary>
        public bool ReplayLogging
        {
            get { return _replayLogging; }
            set
            {
                if (_replayLogging == value)
                    return;
                _replayLogging = value;
                if (!_replayLogging)
                    CloseReplayLogWriter();
            }
        }

        /// <summary>
        /// Fixed plugin name returned to SimHub.
        /// </summary>
        public string Name
        {
            get { return "EVLEREN"; }
        }

    }
}
