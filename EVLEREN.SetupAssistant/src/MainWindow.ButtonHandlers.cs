/*
 * Handles the Setup Assistant window's input: Escape navigation, theme refresh, the update badge
 * check, the mapping and layout buttons, clicks on the SimHub guide and completion overlays, the
 * Routing Designer workspace buttons, the audio device and channel selectors, and clicks on rig
 * zones. Most handlers pass straight through to other MainWindow methods. The ones with logic set
 * shared flags such as _layoutSelectionMode, _guidedMappingActive and _setupRailExpanded, then
 * call the Apply/Refresh methods that redraw from those flags, and some persist through
 * SaveSetupAssistantState. Work that can fail, such as the manifest download, registry reads and
 * process launches, is wrapped in try/catch blocks that swallow errors. Results produced off the
 * UI thread are posted back through Dispatcher.BeginInvoke before any control is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using EVLEREN.UI;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.Core.Setup;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Manifest fetched on a background thread by TryStartSetupUpdateCheck, which reads only
        /// its "version" and "releaseNotesUrl" fields with ExtractSetupUpdateStringField.
        /// </summary>
        private const string SetupUpdateManifestUrl = "https://updates.example/EVLEREN/latest.json";
        /// <summary>
        /// Release page used whenever no usable release URL is known: at the start of every check,
        /// when the manifest has no releaseNotesUrl or a blank one, and when the stored URL is not
        /// absolute http/https.
        /// </summary>
        private const string SetupUpdateFallbackUrl = "https://updates.example/EVLEREN/releases";
        /// <summary>
        /// Version of this build that the manifest version is compared against. It is also
        /// substituted when the manifest has no "version" field, which makes the comparison 0 and
        /// keeps the badge hidden.
        /// </summary>
        private const string SetupAssistantBuildVersion = "1.1.7";

        /// <summary>
        /// True while the channel combo is being repopulated. Both
        /// AudioChannelCombo_SelectionChanged and AudioDeviceCombo_SelectionChanged return early
        /// while it is set, so selection changes made by code are not treated as user choices.
        /// </summary>
        private bool _rebuildingChannelUi;
        /// <summary>
        /// Same guard for the channel-count override combo;
        /// ChannelCountOverrideCombo_SelectionChanged returns before touching the override
        /// dictionary while it is set.
        /// </summary>
        private bool _rebuildingChannelOverrideUi;
        /// <summary>
        /// Set by Change layout and cleared by Map my rig. While true, left clicks on rig zones
        /// toggle installed zones instead of pulsing, and right clicks only show a layout hint.
        /// </summary>
        private bool _layoutSelectionMode;
        /// <summary>
        /// While true, left clicks on rig zones capture a zone for the current guided channel, and
        /// every Escape press advances to the next channel.
        /// </summary>
        private bool _guidedMappingActive;
        /// <summary>
        /// True while the guided flow is asking whether to test the same channel again; Escape
        /// treats that prompt as a request to continue.
        /// </summary>
        private bool _guidedAwaitingSameChannelDecision;
        /// <summary>
        /// Whether the setup rail is open. The toggle button flips and saves it, Map my rig and
        /// Change layout force it open, and Escape collapses it as its last step;
        /// ApplySetupAssistantWindowMode renders it.
        /// </summary>
        private bool _setupRailExpanded;
        /// <summary>
        /// Cleared at every point in this file where the completion overlay is dismissed and
        /// whenever a new mapping or layout session starts.
        /// </summary>
        private bool _mappingCompleteOverlayFreshCompletion;
        /// <summary>
        /// Result of the last update check; it drives the Update button's visibility, caption,
        /// tooltip and gold state.
        /// </summary>
        private bool _setupUpdateAvailable;
        /// <summary>
        /// Channel-count override per output device, keyed by BuildDeviceOverrideKey. Only positive
        /// counts are stored; choosing anything else removes the device's entry.
        /// </summary>
        private readonly Dictionary<string, int> _channelOverrideByDeviceKey;
        /// <summary>
        /// Only its IsEnabled state is read here: while it is enabled, Escape during guided mapping
        /// advances to the next channel.
        /// </summary>
        private readonly DispatcherTimer _guidedPulseRepeatTimer;
        /// <summary>
        /// Last channel chosen in the Audio channel combo; a null or non-AudioPulseTarget selection
        /// leaves it unchanged.
        /// </summary>
        private AudioPulseTarget _manualPulseTarget;
        /// <summary>
        /// Current Routing Designer page. It holds "Locked" when unlicensed, "Home" for a blank
        /// request, and otherwise the trimmed requested name. The primary and secondary buttons
        /// compare it case-insensitively.
        /// </summary>
        private string _routingDesignerWorkspace;
        /// <summary>
        /// Preset name set by the primary or secondary button while the Presets page is shown; it
        /// is echoed in the status text.
        /// </summary>
        private string _routingDesignerSelectedPreset;
        /// <summary>
        /// Release page opened by the Update button. It is reset to the fallback at the start of
        /// each check and replaced by the manifest's releaseNotesUrl when that is not blank.
        /// </summary>
        private string _setupUpdateReleaseUrl;

        private ComboBox AudioDeviceCombo { get; }
        private ComboBox AudioChannelCombo { get; }
        private TextBlock AudioStatusText { get; }
        private TextBlock MappingStatusText { get; }

        /// <summary>
        /// Peels one layer per Escape press, in priority order: guided mapping or its pending
        /// decision, then the SimHub guide overlay, then the completion overlay, then the expanded
        /// rail. Returns true when a layer consumed the key, and false when nothing was open or an
        /// exception was swallowed.
        /// </summary>
        private bool HandleEscapeNavigation()
        {
            try
            {
                if (_guidedMappingActive)
                {
                    // Traced case by case: with guided mapping active, this covers a running pulse
                    // timer or no pending decision. The only remaining case, a stopped timer with
                    // a pending decision, is caught by the next block, so every Escape during
                    // guided mapping advances.
                    if (_guidedPulseRepeatTimer.IsEnabled || !_guidedAwaitingSameChannelDecision)
                    {
                        AdvanceGuidedMappingToNextChannel();
                        return true;
                    }
                }

                // Once the "one more test?" decision exists, an extra mash
                // of Escape should not restart or silently disable the
                // guided test. Treat it as a request to continue to the
                // next channel. Mouse still uses the explicit No/Yes buttons.
                if (_guidedAwaitingSameChannelDecision)
                {
                    AdvanceGuidedMappingToNextChannel();
                    return true;
                }

                // Overlays are only reached when guided mapping is inactive and no same-channel
                // decision is pending, so a guide overlay opened over a guided session stays up
                // until the session ends.
                if (SimHubGuideOverlay != null && SimHubGuideOverlay.Visibility == Visibility.Visible)
                {
                    HideSimHubGuideOverlay();
                    return true;
                }

                if (MappingCompleteOverlay != null && MappingCompleteOverlay.Visibility == Visibility.Visible)
                {
                    SetMappingCompleteOverlayVisible(false);
                    // Hiding the overlay and clearing the fresh-completion flag are done as a pair
                    // at every dismissal point in this file.
                    _mappingCompleteOverlayFreshCompletion = false;
                    return true;
                }

                if (_setupRailExpanded)
                {
                    _setupRailExpanded = false;
                    // The collapsed rail state is applied but not saved here, unlike the rail
                    // toggle button, which also calls SaveSetupAssistantState.
                    ApplySetupAssistantWindowMode();
                    return true;
                }
            }
            catch
            {
                // Escape should never leave the shell half-navigating.
            }

            // Reached when no layer was open, or after a swallowed exception; the key is then
            // reported as not consumed.
            return false;
        }

        /// <summary>
        /// Does not inspect the preference category, so any user preference change triggers a full
        /// theme refresh. The refresh is queued rather than awaited.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            try
            {
                // UserPreferenceChanged can fire from a utility thread. WPF
                // cannot create/freeze brushes there, and doing so tears down
                // the whole Setup Assistant before the user even sees help.
                Dispatcher.BeginInvoke(new Action(ApplySystemThemeResources));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets the badge, then either forces it on through the environment override or starts a
        /// background fetch of the manifest. The method returns at once; in the network path the
        /// button is updated later through the dispatcher.
        /// </summary>
        private void TryStartSetupUpdateCheck()
        {
            try
            {
                // Resetting first means a stale "available" badge from an earlier check is not
                // shown while a new check runs or after it fails.
                _setupUpdateAvailable = false;
                _setupUpdateReleaseUrl = SetupUpdateFallbackUrl;

                if (SetupUpdateButton != null)
                {
                    SetupUpdateButton.Visibility = Visibility.Collapsed;
                }

                // Test/runtime override for the Setup Assistant update badge.
                // Normal installed builds still use latest.json below.
                // This lets us verify the pulsing gold Update button on the
                // installed tablet without publishing a real release.
                if (ShouldForceSetupUpdateAvailableForTesting())
                {
                    _setupUpdateAvailable = true;
                    _setupUpdateReleaseUrl = SetupUpdateFallbackUrl;

                    if (SetupUpdateButton != null)
                    {
                        SetupUpdateButton.Visibility = Visibility.Visible;
                        SetupUpdateButton.Content = "Update available...";
                        SetupUpdateButton.ToolTip = "Open the EVLEREN releases page. Test override is active.";
                        SetButtonGold(SetupUpdateButton, true);
                    }

                    RefreshRigActionDockState();
                    return;
                }

                // Task.Run keeps the blocking DownloadString off the UI thread; every control
                // update from inside the task is posted back with Dispatcher.BeginInvoke.
                Task.Run(() =>
                {
                    try
                    {
                        string manifest;

                        using (WebClient client = new WebClient())
                        {
                            // WebClient headers are per instance, so the User-Agent is added to
                            // each new client before the download.
                            client.Headers.Add("User-Agent", "EVLEREN Setup Assistant");
                            manifest = client.DownloadString(SetupUpdateManifestUrl);
                        }

                        // Missing fields fall back: no "version" gives the build version, so the
                        // comparison is 0 and no update is shown; no "releaseNotesUrl" gives the
                        // fallback page.
                        string latestVersion = ExtractSetupUpdateStringField(manifest, "version") ?? SetupAssistantBuildVersion;
                        string releaseNotes = ExtractSetupUpdateStringField(manifest, "releaseNotesUrl") ?? SetupUpdateFallbackUrl;
                        // Computed on the background thread; only the resulting int and the two
                        // strings are captured into the UI lambda.
                        int comparison = CompareSetupVersionsSafe(latestVersion, SetupAssistantBuildVersion);

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // Only a strictly newer manifest version shows the badge. For
                                // example, manifest "1.2" against build "1.1.7" compares 1=1, then
                                // 2>1, giving 1, so the badge shows; "1.1.7" or "1.1" give 0 or -1
                                // and collapse it.
                                _setupUpdateAvailable = comparison > 0;
                                // The manifest can hold an empty or whitespace "releaseNotesUrl"
                                // value, which is replaced here by the fallback page.
                                _setupUpdateReleaseUrl = string.IsNullOrWhiteSpace(releaseNotes)
                                    ? SetupUpdateFallbackUrl
                                    : releaseNotes;

                                if (SetupUpdateButton != null)
                                {
                                    SetupUpdateButton.Visibility = _setupUpdateAvailable
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;

                                    SetupUpdateButton.Content = _setupUpdateAvailable
                                        ? "Update available..."
                                        : "Update";

                                    SetupUpdateButton.ToolTip = _setupUpdateAvailable
                                        ? "Open the EVLEREN releases page to download the update. Close SimHub and Setup Assistant before installing."
                                        : "EVLEREN is up to date.";

                                    // The gold state is set in both directions, so a badge that
                                    // was gold from an earlier check is turned back off when no
                                    // update is found.
                                    SetButtonGold(SetupUpdateButton, _setupUpdateAvailable);
                                }
                            }
                            catch
                            {
                            }
                        }));
                    }
                    catch
                    {
                        // Any exception from the download or parsing hides the badge. The nested
                        // try keeps a failure to post the UI update from escaping the background
                        // task.
                        try
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    _setupUpdateAvailable = false;
                                    if (SetupUpdateButton != null)
                                    {
                                        SetupUpdateButton.Visibility = Visibility.Collapsed;
                                    }
                                }
                                catch
                                {
                                }
                            }));
                        }
                        catch
                        {
                        }
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts "1", "true" or "yes" in any letter case after trimming, so " TRUE " counts and
        /// "on" does not. An unset or blank variable, or any exception while reading it, yields
        /// false.
        /// </summary>
        private static bool ShouldForceSetupUpdateAvailableForTesting()
        {
            try
            {
                // Test/runtime override. Set EVLEREN_FORCE_SETUP_UPDATE=1
                // at the Windows user/system environment level only when
                // testing the Update button flashing gold without publishing
                // a real release. Normal installed builds keep using
                // latest.json.
                string value = Environment.GetEnvironmentVariable("EVLEREN_FORCE_SETUP_UPDATE");
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                value = value.Trim();
                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares dot-separated numeric versions and returns -1, 0 or 1. Parts that are missing
        /// or not integers count as 0, and a blank side makes the result 0. For example, "1.2-beta"
        /// against "1.1" reads as 1.0 against 1.1 and returns -1.
        /// </summary>
        private static int CompareSetupVersionsSafe(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return 0;
            }

            string[] leftParts = left.Split('.');
            string[] rightParts = right.Split('.');
            // Looping to the longer length pads the shorter version with zeros: "1.2" against
            // "1.2.0" is 0, and "1.2" against "1.2.1" compares 0 with 1 in the third place and
            // gives -1.
            int count = Math.Max(leftParts.Length, rightParts.Length);

            for (int i = 0; i < count; i++)
            {
                int leftValue;
                // Parts are compared as integers rather than strings, so "1.10" against "1.9"
                // compares 10 with 9 and returns 1.
                if (i >= leftParts.Length || !int.TryParse(leftParts[i], out leftValue)) leftValue = 0;

                int rightValue;
                if (i >= rightParts.Length || !int.TryParse(rightParts[i], out rightValue)) rightValue = 0;

                if (leftValue < rightValue) return -1;
                if (leftValue > rightValue) return 1;
            }

            return 0;
        }

        /// <summary>
        /// Reads one field from the manifest text by scanning rather than by full JSON parsing. It
        /// finds the first case-insensitive occurrence of the quoted name anywhere in the text,
        /// then the first colon after it, then reads the value. It returns null for blank input, a
        /// missing key, a missing colon, or an exception.
        /// </summary>
        private static string ExtractSetupUpdateStringField(string json, string fieldName)
        {
            try
            {
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(fieldName)) return null;
                string key = "\"" + fieldName + "\"";
                int keyIndex = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (keyIndex < 0) return null;

                int colon = json.IndexOf(':', keyIndex);
                if (colon < 0) return null;
                int start = colon + 1;
                while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
                // A quoted value runs to the next double quote; an unquoted one runs to a comma, a
                // closing brace or a line break. For example, "version": "2.0.1", yields 2.0.1,
                // and "build": 42} yields 42.
                bool quoted = start < json.Length && json[start] == '"';
                if (quoted) start++;

                int end = start;
                while (end < json.Length)
                {
                    char c = json[end];
                    if (quoted)
                    {
                        // Backslashes get no special handling, so a quoted value ends at the first
                        // double quote that follows the opening one.
                        if (c == '"') break;
                    }
                    else if (c == ',' || c == '}' || c == '\r' || c == '\n')
                    {
                        break;
                    }
                    end++;
                }

                // With no terminator, end stays at json.Length and the rest of the text is taken.
                // The final Trim calls remove padding and stray quotes, so an unquoted value
                // written as 2.0 followed by a space and a brace comes back as 2.0.
                return json.Substring(start, end - start).Trim().Trim('"');
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds ten brushes from eight colours. The dark theme uses fixed grey RGB values, while
        /// the light theme takes the current SystemColors values, so light colours follow the
        /// system palette at the moment of the call. The preference-change handler reaches this
        /// through the dispatcher.
        /// </summary>
        private void ApplySystemThemeResources()
        {
            try
            {
                // Detect Windows' Apps light/dark mode through the same
                // registry personalization setting the Windows Settings
                // app changes. The setup rail itself is our custom WPF
                // sidebar, so it should follow the same app theme rather
                // than blindly picking up whatever native button theme
                // WPF thinks the system currently has.
                bool darkTheme = IsWindowsAppsDarkTheme();

                Color controlColor = darkTheme
                    ? Color.FromRgb(32, 32, 32)
                    : SystemColors.ControlColor;

                Color windowColor = darkTheme
                    ? Color.FromRgb(30, 30, 30)
                    : SystemColors.WindowColor;

                Color railButtonColor = darkTheme
                    ? Color.FromRgb(45, 45, 48)
                    : SystemColors.ControlColor;

                Color railTextColor = darkTheme
                    ? Color.FromRgb(241, 241, 241)
                    : SystemColors.ControlTextColor;

                Color borderColor = darkTheme
                    ? Color.FromRgb(92, 92, 92)
                    : SystemColors.ActiveBorderColor;

                Color hoverColor = darkTheme
                    ? Color.FromRgb(56, 56, 58)
                    : SystemColors.ControlLightColor;

                Color pressedColor = darkTheme
                    ? Color.FromRgb(68, 68, 70)
                    : SystemColors.ControlDarkColor;

                Color selectionColor = darkTheme
                    ? Color.FromRgb(58, 58, 60)
                    : SystemColors.MenuColor;

                // Assigning into the window's Resources replaces any existing entry with a new
                // brush instance, so elements that look these keys up dynamically pick up the
                // change; static lookups keep the old brush.
                Resources["SetupAssistantRailPanelBackgroundBrush"] = new SolidColorBrush(controlColor);
                Resources["SetupAssistantRailWindowBackgroundBrush"] = new SolidColorBrush(windowColor);
                Resources["SetupAssistantRailButtonBackgroundBrush"] = new SolidColorBrush(railButtonColor);
                Resources["SetupAssistantRailButtonForegroundBrush"] = new SolidColorBrush(railTextColor);
                // The control background reuses the rail button colour, and the text brush reuses
                // the rail foreground colour, so these pairs always match.
                Resources["SetupAssistantRailControlBackgroundBrush"] = new SolidColorBrush(railButtonColor);
                Resources["SetupAssistantRailTextBrush"] = new SolidColorBrush(railTextColor);
                Resources["SetupAssistantRailBorderBrush"] = new SolidColorBrush(borderColor);
                Resources["SetupAssistantRailHoverBackgroundBrush"] = new SolidColorBrush(hoverColor);
                Resources["SetupAssistantRailPressedBackgroundBrush"] = new SolidColorBrush(pressedColor);
                Resources["SetupAssistantRailSelectionBackgroundBrush"] = new SolidColorBrush(selectionColor);

                // The mapping panel gets the same dark/light flag, so its own visuals are switched
                // in step with the rail brushes.
                if (SetupMappingPanel != null)
                {
                    SetupMappingPanel.ApplySystemTheme(darkTheme);
                }
            }
            catch
            {
                // Resource refresh must never kill Setup Assistant startup.
            }
        }

        /// <summary>
        /// Reads AppsUseLightTheme under the current user's Personalize key, where 0 means dark. A
        /// DWORD value arrives as int, and a string "0" is also accepted. A missing key or value,
        /// any other value, any other type, or an exception all return false, which means light.
        /// </summary>
        private static bool IsWindowsAppsDarkTheme()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    object value = key.GetValue("AppsUseLightTheme");
                    if (value is int)
                    {
                        return ((int)value) == 0;
                    }

                    if (value is string)
                    {
                        return string.Equals((string)value, "0", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // Default to light, matching the standard Windows theme.
            }

            return false;
        }

        /// <summary>
        /// Flips the rail, renders it, and persists it, so the rail state survives a restart when
        /// SaveSetupAssistantState stores it.
        /// </summary>
        private void SetupRailToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _setupRailExpanded = !_setupRailExpanded;
                ApplySetupAssistantWindowMode();
                SaveSetupAssistantState();
            }
            catch
            {
                // Rail state is UI-only and should never crash setup.
            }
        }


        /// <summary>
        /// Opens the release page through the shell, which hands http/https URLs to the default
        /// browser. If the first launch throws, the fallback page is tried once, and a second
        /// failure is swallowed.
        /// </summary>
        private void SetupUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string target = string.IsNullOrWhiteSpace(_setupUpdateReleaseUrl)
                    ? SetupUpdateFallbackUrl
                    : _setupUpdateReleaseUrl;

                Uri targetUri;
                // Only absolute http or https URLs from the manifest are launched; a relative
                // value or any other scheme is replaced by the fallback page.
                if (!Uri.TryCreate(target, UriKind.Absolute, out targetUri)
                    || (targetUri.Scheme != Uri.UriSchemeHttps && targetUri.Scheme != Uri.UriSchemeHttp))
                {
                    target = SetupUpdateFallbackUrl;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = SetupUpdateFallbackUrl,
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts a clean mapping session: it leaves layout mode, opens the rail, dismisses the
        /// completion overlay, stops any guided run, and collapses the guided options and
        /// same-channel prompt. The flags are set before ApplySetupLayoutUi so the redraw sees the
        /// mapping view.
        /// </summary>
        private void StartMappingButton_Click(object sender, RoutedEventArgs e)
        {
            _layoutSelectionMode = false;
            _setupRailExpanded = true;

            // Opening the mapping wizard more than once should always begin
            // with a clean, channel-checked session.  Otherwise pressing
            // "Map my rig" after reopening the app, or after launching a
            // guided test, could inherit asterixes from the previous session
            // and make new startable channels look checked before any new
            // Yes/No/Nothing-felt answers were recorded.
            _mappingCompleteOverlayFreshCompletion = false;
            SetMappingCompleteOverlayVisible(false);
            StopGuidedMapping(false);

            if (SetupMappingPanel != null)
            {
                SetupMappingPanel.SetGuidedOptionsExpanded(false);
                SetupMappingPanel.SetSameChannelDecisionVisible(false);
            }

            // Unlike Change layout, this handler refreshes the mapping proof UI and does not call
            // SaveSetupAssistantState.
            ApplySetupLayoutUi();
            RefreshSelectedOutputDeviceStatus();
            RefreshMappingProofUi();
        }

        private void ClearLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            ClearSetupLayout();
        }

        /// <summary>
        /// Runs the same reset steps as Map my rig, but enters layout selection mode. It refreshes
        /// the rig action dock instead of the proof UI, and persists the new mode.
        /// </summary>
        private void ChangeLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            _layoutSelectionMode = true;
            _setupRailExpanded = true;
            _mappingCompleteOverlayFreshCompletion = false;
            SetMappingCompleteOverlayVisible(false);
            StopGuidedMapping(false);

            if (SetupMappingPanel != null)
            {
                SetupMappingPanel.SetGuidedOptionsExpanded(false);
                SetupMappingPanel.SetSameChannelDecisionVisible(false);
            }

            ApplySetupLayoutUi();
            RefreshSelectedOutputDeviceStatus();
            RefreshRigActionDockState();
            SaveSetupAssistantState();
        }

        private void RefreshAudioButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshAudioDevices();
        }

        private void CopyAudioDiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            ExportAudioDiagnosticsToFile();
        }

        private void OpenShakeItMotorsGuideButton_Click(object sender, RoutedEventArgs e)
        {
            OpenShakeItMotorsGuide();
        }

        /// <summary>
        /// Stopping guided mapping first keeps a manual test pulse from mixing with a guided pulse
        /// sequence.
        /// </summary>
        private void TestDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            StopGuidedMapping(false);
            FireAudioProofPulse("manual output device test", GetSelectedPulseTarget());
        }

        private void StartGuidedMappingButton_Click(object sender, RoutedEventArgs e)
        {
            StartGuidedMappingFlow();
        }

        /// <summary>
        /// The Next button doubles as a finish button. When its caption reads "No, finished" (in
        /// any case), it hides the decision overlay and finishes the draft. Otherwise, or if
        /// reading the caption throws, it advances to the next channel.
        /// </summary>
        private void GuidedNextChannelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.Equals(GetGuidedNextChannelCaption(), "No, finished", StringComparison.OrdinalIgnoreCase))
                {
                    SetGuidedDecisionOverlayVisible(false);
                    FinishCurrentMappingDraft();
                    return;
                }
            }
            catch
            {
            }

            AdvanceGuidedMappingToNextChannel();
        }

        private void GuidedTestAgainButton_Click(object sender, RoutedEventArgs e)
        {
            RepeatCurrentChannelForVerification();
        }

        private void MappingConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmCurrentMappingProof();
        }

        private void MappingRepeatButton_Click(object sender, RoutedEventArgs e)
        {
            RepeatCurrentMappingProof();
        }

        private void MappingClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearCurrentMappingProof();
        }

        private void FinishMappingButton_Click(object sender, RoutedEventArgs e)
        {
            FinishCurrentMappingDraft();
        }

        private void ViewMappingButton_Click(object sender, RoutedEventArgs e)
        {
            ViewMappingDraftFile();
        }

        private void OpenMappingFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenMappingDraftFolder();
        }

        private void ViewSimHubGuideButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleSimHubGuideOverlay();
        }

        private void CopySimHubGuideButton_Click(object sender, RoutedEventArgs e)
        {
            CopySimHubGuideToClipboard();
        }

        private void SaveSimHubGuideButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSimHubGuideFile(true);
        }

        private void OpenSwitchSimHubButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOrSwitchToSimHub();
        }

        private void CloseSimHubGuideOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            HideSimHubGuideOverlay();
        }

        private void RigSimHubHelperButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleSimHubGuideOverlay();
        }

        /// <summary>
        /// "Nothing felt" advances the guided flow without capturing any zone for the current
        /// channel.
        /// </summary>
        private void GuidedNothingFeltButton_Click(object sender, RoutedEventArgs e)
        {
            AdvanceGuidedMappingToNextChannel();
        }

        /// <summary>
        /// Runs the same dismissal steps as Escape, plus a dock refresh so the rig action dock
        /// reflects the closed overlay.
        /// </summary>
        private void MappingCompleteCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetMappingCompleteOverlayVisible(false);
                _mappingCompleteOverlayFreshCompletion = false;
                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// As a preview (tunnelling) handler it runs before any child control sees the press. It
        /// never sets Handled, so the click still reaches the button underneath after the card is
        /// dismissed.
        /// </summary>
        private void RootSurface_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    return;
                }

                // Clicking anywhere outside the completion card dismisses it.
                // Use preview on the root surface so clicks over normal UI still
                // dismiss the modal before the underlying button handles them.
                if (MappingCompleteOverlay != null && MappingCompleteOverlay.Visibility == Visibility.Visible)
                {
                    DependencyObject original = e.OriginalSource as DependencyObject;
                    // Presses inside the completion card, that is on a descendant of the overlay,
                    // leave it open so its own buttons work.
                    if (!IsDescendantOf(original, MappingCompleteOverlay))
                    {
                        SetMappingCompleteOverlayVisible(false);
                        _mappingCompleteOverlayFreshCompletion = false;
                        RefreshRigActionDockState();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// OriginalSource equals the overlay only when the press lands on the backdrop itself, so
        /// clicks on content inside the overlay do not close it.
        /// </summary>
        private void SimHubGuideOverlay_BackdropMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e != null && e.OriginalSource == SimHubGuideOverlay)
                {
                    HideSimHubGuideOverlay();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marking the event handled stops the bubbling MouseDown at the modal, so ancestors with
        /// ordinary handlers do not react to clicks inside it.
        /// </summary>
        private void SimHubGuideModal_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e != null)
                {
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        private void SimHubGuideCopyButton_Click(object sender, RoutedEventArgs e)
        {
            CopySimHubGuideToClipboard();
        }

        private void SimHubGuideSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing true to SaveSimHubGuideFile is the same argument the rail's save button
            // uses; here the overlay text is re-rendered after the save.
            SaveSimHubGuideFile(true);
            RefreshSimHubGuideOverlayText();
        }

        private void SimHubGuideOpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSimHubProfileExportFolder();
        }

        private void SimHubGuideOpenSwitchSimHubButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOrSwitchToSimHub();
        }

        private void SimHubGuideOpenSwitchSimHubLink_Click(object sender, RoutedEventArgs e)
        {
            OpenOrSwitchToSimHub();
        }

        private void SimHubGuideViewMappingButton_Click(object sender, RoutedEventArgs e)
        {
            ViewMappingDraftFile();
        }

        private void SimHubGuideAnalyzeProfileButton_Click(object sender, RoutedEventArgs e)
        {
            AnalyzeSimHubChannelsProfileFromDialog();
        }

        private void SimHubGuideGenerateStarterProfileButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateStarterSimHubProfileFromLatestMap();
        }

        private void AnalyzeSoundOutputProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Compatibility route for the first Routing Designer shell.
            // New page actions route through SelectRoutingDesignerWorkspace().
            AnalyzeSimHubChannelsProfileFromDialog();
        }

        private void GenerateSoundOutputProfileButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateStarterSimHubProfileFromLatestMap();
        }

        private void RoutingDesignerRefreshLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the license display and the current workspace, then shows a status line
            // from a fresh license state. The primary button's locked path reuses this handler.
            RefreshRoutingDesignerLicenseUi();
            RefreshRoutingDesignerWorkspace();

            if (MappingStatusText != null)
            {
                MappingStatusText.Text = BuildRoutingDesignerLicenseState().StatusText;
            }
        }

        private void RoutingDesignerReplayPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            SelectRoutingDesignerWorkspace("Replay");
        }

        private void RoutingDesignerPresetsButton_Click(object sender, RoutedEventArgs e)
        {
            SelectRoutingDesignerWorkspace("Presets");
        }

        private void RoutingDesignerExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Keep this routed through the workspace selector so clicking
            // Generate actually changes the visible page.
            SelectRoutingDesignerWorkspace("Generate");
        }

        /// <summary>
        /// Gates every page change on the license. When unlicensed, the page becomes "Locked"
        /// whatever was requested, and the license UI, workspace and status message are refreshed.
        /// When licensed, a blank request goes to "Home" and any other request is trimmed, so "
        /// Replay " becomes "Replay".
        /// </summary>
        private void SelectRoutingDesignerWorkspace(string workspace)
        {
            try
            {
                if (!BuildRoutingDesignerLicenseState().IsLicensed)
                {
                    _routingDesignerWorkspace = "Locked";
                    RefreshRoutingDesignerLicenseUi();
                    RefreshRoutingDesignerWorkspace();

                    if (MappingStatusText != null)
                    {
                        MappingStatusText.Text = "Advanced mapping and routing tools unlock with a licensed edition.";
                    }

                    return;
                }

                _routingDesignerWorkspace = string.IsNullOrWhiteSpace(workspace)
                    ? "Home"
                    : workspace.Trim();

                RefreshRoutingDesignerWorkspace();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The primary action depends on the current workspace. Replay analyses a profile and then
        /// re-enters Replay so the license check runs again. Presets picks the 2-channel preset.
        /// Generate goes to Presets. Anything else analyses and refreshes. In the locked view it is
        /// the "Refresh license" button.
        /// </summary>
        private void RoutingDesignerWorkspacePrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!BuildRoutingDesignerLicenseState().IsLicensed)
                {
                    RoutingDesignerRefreshLicenseButton_Click(sender, e);
                    return;
                }

                // The field holds a trimmed name from SelectRoutingDesignerWorkspace; a null field
                // matches no branch and falls through to the final analyse-and-refresh step.
                if (string.Equals(_routingDesignerWorkspace, "Replay", StringComparison.OrdinalIgnoreCase))
                {
                    AnalyzeSimHubChannelsProfileFromDialog();
                    SelectRoutingDesignerWorkspace("Replay");
                    return;
                }

                if (string.Equals(_routingDesignerWorkspace, "Presets", StringComparison.OrdinalIgnoreCase))
                {
                    // The preset is a fixed name; the workspace is redrawn before the status text
                    // echoes it.
                    _routingDesignerSelectedPreset = "2ch Pedal + Seat";
                    RefreshRoutingDesignerWorkspace();

                    if (MappingStatusText != null)
                    {
                        MappingStatusText.Text = "Routing preset selected: " + _routingDesignerSelectedPreset + ".";
                    }

                    return;
                }

                if (string.Equals(_routingDesignerWorkspace, "Generate", StringComparison.OrdinalIgnoreCase))
                {
                    SelectRoutingDesignerWorkspace("Presets");
                    return;
                }

                AnalyzeSimHubChannelsProfileFromDialog();
                RefreshRoutingDesignerWorkspace();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The secondary action opens the draft file for Replay, picks the 4 Corner preset for
        /// Presets, and otherwise opens the draft folder. In the locked view it is the "Analyze
        /// profile" button.
        /// </summary>
        private void RoutingDesignerWorkspaceSecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!BuildRoutingDesignerLicenseState().IsLicensed)
                {
                    AnalyzeSimHubChannelsProfileFromDialog();
                    return;
                }

                // The license check comes first, so these page branches run only for licensed
                // users, with the same case-insensitive comparison as the primary button.
                if (string.Equals(_routingDesignerWorkspace, "Replay", StringComparison.OrdinalIgnoreCase))
                {
                    ViewMappingDraftFile();
                    return;
                }

                if (string.Equals(_routingDesignerWorkspace, "Presets", StringComparison.OrdinalIgnoreCase))
                {
                    _routingDesignerSelectedPreset = "4 Corner";
                    RefreshRoutingDesignerWorkspace();

                    if (MappingStatusText != null)
                    {
                        MappingStatusText.Text = "Routing preset selected: " + _routingDesignerSelectedPreset + ".";
                    }

                    return;
                }

                // The Generate branch and the default branch both open the mapping draft folder.
                if (string.Equals(_routingDesignerWorkspace, "Generate", StringComparison.OrdinalIgnoreCase))
                {
                    OpenMappingDraftFolder();
                    return;
                }

                OpenMappingDraftFolder();
            }
            catch
            {
            }
        }

        private void MappingCompleteFinishButton_Click(object sender, RoutedEventArgs e)
        {
            FinishCurrentMappingDraft();
        }

        private void MappingCompleteSimHubGuideButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSimHubGuideOverlay();
        }

        /// <summary>
        /// Each dynamic channel button carries its AudioPulseTarget in Tag. A sender that is not a
        /// Button, or a Tag of another type, falls back to AudioPulseTarget.All. The target is
        /// selected first, then pulsed with a label built from its display name.
        /// </summary>
        private void DynamicChannelButton_Click(object sender, RoutedEventArgs e)
        {
            StopGuidedMapping(false);

            Button button = sender as Button;
            AudioPulseTarget target = button != null ? button.Tag as AudioPulseTarget : null;
            if (target == null)
            {
                target = AudioPulseTarget.All;
            }

            SelectPulseTarget(target);
            FireAudioProofPulse("manual " + target.DisplayName + " test", target);
        }

        /// <summary>
        /// Ignored while the channel list is being rebuilt; otherwise it stores the chosen target
        /// for manual pulses and names it in the status line.
        /// </summary>
        private void AudioChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_rebuildingChannelUi)
            {
                return;
            }

            AudioPulseTarget selected = AudioChannelCombo.SelectedItem as AudioPulseTarget;
            if (selected != null)
            {
                _manualPulseTarget = selected;
                AudioStatusText.Text = "Selected pulse channel: " + selected.DisplayName;
            }
        }

        /// <summary>
        /// Records or clears the channel-count override for the selected output device, then
        /// rebuilds the channel list and refreshes status, proof UI and the guided-start button,
        /// and saves. It does nothing when no device is selected and so no key is produced.
        /// </summary>
        private void ChannelCountOverrideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_rebuildingChannelOverrideUi)
                {
                    return;
                }

                AudioPulseDevice selectedDevice = AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null;
                string key = BuildDeviceOverrideKey(selectedDevice);
                if (string.IsNullOrWhiteSpace(key))
                {
                    return;
                }

                int selectedChannels = ReadSelectedChannelOverride();
                if (selectedChannels > 0)
                {
                    // The indexer overwrites any earlier override for the same device. For
                    // example, choosing 8 stores the device key with 8, and a later choice that
                    // reads as 0 or less removes the entry.
                    _channelOverrideByDeviceKey[key] = selectedChannels;
                }
                else
                {
                    _channelOverrideByDeviceKey.Remove(key);
                }

                ApplySelectedDeviceChannelOverrideUi();

                // Keep the learned schematic's numbers relevant whenever the
                // user selects a different output unit, while also letting them
                // manually change the detected channel-group size.
                RebuildChannelChoices(GetSelectedPulseTarget().ChannelNumber);
                RefreshSelectedOutputDeviceStatus();
                RefreshMappingProofUi();
                UpdateStartGuidedMappingButtonState();
                SaveSetupAssistantState();
            }
            catch
            {
                // Manual schematic override should never break the setup wizard.
            }
        }

        /// <summary>
        /// A device change reapplies that device's stored override and rebuilds its channel list
        /// from the current channel number. Unlike the override handler, it does not call
        /// SaveSetupAssistantState.
        /// </summary>
        private void AudioDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_rebuildingChannelUi)
            {
                return;
            }

            try
            {
                ApplySelectedDeviceChannelOverrideUi();
                RebuildChannelChoices(GetSelectedPulseTarget().ChannelNumber);
                RefreshSelectedOutputDeviceStatus();
                RefreshMappingProofUi();
                UpdateStartGuidedMappingButtonState();
                UpdateOverviewInteractionHint();
            }
            catch
            {
            }
        }

        private void AudioDeviceCombo_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox;
                if (combo == null)
                {
                    return;
                }

                // Keep the output unit list bounded by the original left column.
                // The WPF default popup is software-rendered DWM content and was
                // capable of crossing into the full-screen setup image layer.
                combo.MaxDropDownHeight = 185;
                // ApplyTemplate makes sure the control template is applied, so FindName can locate
                // PART_Popup even on the first open.
                combo.ApplyTemplate();
                Popup popup = combo.Template.FindName("PART_Popup", combo) as Popup;
                if (popup != null)
                {
                    // Anchors the popup just below the combo with a 2-pixel gap, and caps the list
                    // at 185 pixels in height.
                    popup.PlacementTarget = combo;
                    popup.Placement = PlacementMode.Bottom;
                    popup.VerticalOffset = 2;
                }
            }
            catch
            {
                // Dropdown placement is cosmetic; selection should still work.
            }
        }

        /// <summary>
        /// Routes a left click by mode, checking layout selection before guided mapping; otherwise
        /// it pulses, preferring the zone's saved mapping with manual fallback allowed. The
        /// floating hint is hidden first. A null event passes a null descriptor along.
        /// </summary>
        private void RigView_RigZoneClicked(object sender, RigZoneInteractionEventArgs e)
        {
            try
            {
                HideRigViewFloatingHintImmediately();

                if (_layoutSelectionMode)
                {
                    ToggleInstalledZone(e != null ? e.Descriptor : null);
                    return;
                }

                if (_guidedMappingActive)
                {
                    CaptureGuidedMappingZone(e != null ? e.Descriptor : null);
                    return;
                }

                RigView_RigZonePulseRequested(sender, e, true, true);
            }
            catch (Exception ex)
            {
                // Exceptions are reported in the status line instead of propagating out of the
                // event handler.
                AudioStatusText.Text = "Rig selection failed: " + ex.Message;
            }
        }

        /// <summary>
        /// A right click in layout mode only marks the event handled and sets a hint. Otherwise
        /// TrackBelgianAnthemEasterEgg may consume the click. Any other right click pulses a saved
        /// mapping with no manual fallback.
        /// </summary>
        private void RigView_RigZoneRightClicked(object sender, RigZoneInteractionEventArgs e)
        {
            try
            {
                HideRigViewFloatingHintImmediately();

                if (_layoutSelectionMode)
                {
                    if (e != null)
                    {
                        e.Handled = true;
                        e.HintText = "Layout selection: left-click zones to include them, then choose Use selected layout.";
                    }
                    return;
                }

                if (TrackBelgianAnthemEasterEgg(e))
                {
                    return;
                }

                RigView_RigZonePulseRequested(sender, e, true, false);
            }
            catch (Exception ex)
            {
                AudioStatusText.Text = "Audio pulse failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The two-argument overload skips saved mappings and always pulses the selected channel;
        /// the three-argument overload leaves manual fallback allowed.
        /// </summary>
        private void RigView_RigZonePulseRequested(object sender, RigZoneInteractionEventArgs e)
        {
            RigView_RigZonePulseRequested(sender, e, false, true);
        }

        private void RigView_RigZonePulseRequested(object sender, RigZoneInteractionEventArgs e, bool preferSavedMapping)
        {
            RigView_RigZonePulseRequested(sender, e, preferSavedMapping, true);
        }

        /// <summary>
        /// Has three outcomes. A zone with a saved route pulses that device and channel. A zone
        /// with no saved route, when fallback is disallowed, only reports that it is missing. Every
        /// other call pulses the selected channel and records a proof candidate on success.
        /// </summary>
        private void RigView_RigZonePulseRequested(object sender, RigZoneInteractionEventArgs e, bool preferSavedMapping, bool allowManualFallback)
        {
            try
            {
                RigSetupZoneDescriptor descriptor = e != null ? e.Descriptor : null;
                // The zone id labels the pulse, with "RigZone" used when no descriptor is
                // available.
                string source = descriptor != null ? descriptor.ZoneId : "RigZone";

                // Generic guided-install convenience: whichever rig zone the
                // user clicks becomes the next pulse source. Selected mapping
                // proof rows still override this in FireAudioProofPulse.
                AudioPulseTarget target = GetSelectedPulseTarget();

                // Normal rig test behavior outside mapping mode: if this
                // specific checked-in rig zone has already been mapped, right
                // click tests that exact proven channel/seat/output device.
                AudioPulseDevice zoneDevice;
                AudioPulseTarget zoneTarget;
                // The saved-route branch always returns, whether or not the pulse succeeded; the
                // hint naming the device and channel is set only on success.
                if (preferSavedMapping
                    && descriptor != null
                    && TryGetMappedPulseRouteForZone(descriptor.ZoneId, out zoneDevice, out zoneTarget))
                {
                    if (FireAudioProofPulseOnDevice(source, zoneTarget, zoneDevice))
                    {
                        if (e != null)
                        {
                            e.HintText = "Pulsed saved mapping: " + zoneDevice.Name + ", " + zoneTarget.DisplayName;
                        }
                    }
                    return;
                }

                // Once a seat/pedal is mapped, the normal right-click path must
                // test that mapped hardware channel. If there is no mapping for
                // this checked-in zone, do NOT silently fall through to the
                // manually-selected Audio channel. That would hide mapping
                // errors and make the rig look mapped when it was no longer
                // aligned with the recorded proof.
                if (preferSavedMapping && descriptor != null && !allowManualFallback)
                {
                    AudioStatusText.Text = "No saved mapping found for " + RigSetupMappingCsv.FormatZoneDisplayName(descriptor.ZoneId) + ". Use the mapping wizard first.";
                    return;
                }

                // Reached when saved mappings are not preferred, when the descriptor is null, or
                // when fallback is allowed and no route exists. A successful pulse is recorded as
                // a mapping proof candidate for the zone.
                if (FireAudioProofPulse(source, target))
                {
                    CaptureMappingProofCandidate(descriptor, target);
                }
            }
            catch (Exception ex)
            {
                AudioStatusText.Text = "Audio pulse failed: " + ex.Message;
            }
        }
    }
}
