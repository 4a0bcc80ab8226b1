/*
 * Keeps the setup assistant's mapping, SimHub Helper and routing designer controls in step with
 * the mapping state, and brings the SimHub application to the front. The refresh methods read
 * shared fields such as _installedZoneIds, the guided-mapping flags and the latest mapping CSV
 * path. From these they set labels, enablement, visibility and highlight on named controls, each
 * inside a try/catch so a failed refresh leaves the UI as it was. The helper modal is filled from
 * BuildSimHubHelperText, split around fixed marker sentences, and kept mutually exclusive with the
 * mapping-complete overlay. Focusing SimHub scores the top-level windows of its processes and
 * brings the best one to the front.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window
    {
                /// <summary>
                /// Recomputes the mapping rail buttons from the selected device and the mapping
                /// state. The whole body is one best-effort try block, so any exception leaves the
                /// remaining controls in their previous state.
                /// </summary>
                private void UpdateStartGuidedMappingButtonState()
        {
            try
            {
                if (StartGuidedMappingButton != null)
                {
                    string selectedName = GetSelectedOutputDeviceName();
                    bool hasSelection = !string.IsNullOrWhiteSpace(selectedName);
                    bool hasDraftMappings = SelectedDeviceHasAnyDraftMappings(selectedName);

                    // The label switches to Restart mapping as soon as the selected device has any
                    // draft mapping.
                    StartGuidedMappingButton.Content = hasDraftMappings ? "Restart mapping" : "Start mapping";

                    // Highlight the button while the one-time mapping step is still pending; otherwise use the rail colors.
                    if (hasSelection && !hasDraftMappings && _installedZoneIds.Count > 0)
                    {
                        // Fixed RGB brushes are assigned directly here, so they do not follow
                        // theme resources until the else branch relinks them.
                        var helperHighlight = Color.FromRgb(110, 96, 63);
                        StartGuidedMappingButton.Background = new SolidColorBrush(helperHighlight);
                        StartGuidedMappingButton.BorderBrush = new SolidColorBrush(Color.FromRgb(148, 128, 77));
                        StartGuidedMappingButton.Foreground = Brushes.White;
                    }
                    else
                    {
                        // SetResourceReference ties the brushes back to the theme resources,
                        // replacing any fixed local brushes set by the highlight branch.
                        StartGuidedMappingButton.SetResourceReference(Control.BackgroundProperty, "SetupAssistantRailControlBackgroundBrush");
                        StartGuidedMappingButton.SetResourceReference(Control.BorderBrushProperty, "SetupAssistantRailBorderBrush");
                        StartGuidedMappingButton.SetResourceReference(Control.ForegroundProperty, "SetupAssistantRailTextBrush");
                    }
                }

                // Sound Output Profile actions become useful only after at least one channel has been mapped.
                // Treat a saved CSV as enough evidence that mapping exchange has completed.
                int mappedCount = CountMappedInstalledZones();
                // The mapping log can have lines even when mappedCount is zero, so either source
                // is enough to treat a mapping as present.
                bool hasMappedOrLoadedMapping = mappedCount > 0 || BuildMappingLogLines().Count > 0;
                // An exported mapping is detected only by GetLatestCompletedMappingCsvPath
                // returning a non-blank path.
                bool hasExportedMapping = !string.IsNullOrWhiteSpace(GetLatestCompletedMappingCsvPath());

                if (ViewMappingButton != null)
                {
                    ViewMappingButton.IsEnabled = hasExportedMapping || hasMappedOrLoadedMapping;
                    // This method always collapses both mapping file buttons, while their
                    // enablement is still computed from the same two flags.
                    ViewMappingButton.Visibility = Visibility.Collapsed;
                }

                if (OpenMappingFolderButton != null)
                {
                    OpenMappingFolderButton.IsEnabled = hasExportedMapping || hasMappedOrLoadedMapping;
                    OpenMappingFolderButton.Visibility = Visibility.Collapsed;
                }

                // Complete means every installed zone is mapped: with 4 installed zones,
                // mappedCount 4 gives true and 3 gives false; with no installed zones it is always
                // false.
                bool mappingComplete = _installedZoneIds.Count > 0 && mappedCount >= _installedZoneIds.Count;

                // Starting or pausing guided mapping should not paint this button as complete.
                SetButtonGold(FinishMappingButton, false);

                if (GenerateSoundOutputProfileButton != null)
                {
                    GenerateSoundOutputProfileButton.IsEnabled = hasMappedOrLoadedMapping || hasExportedMapping;
                    // Generate is both enabled and highlighted once any mapping exists, while
                    // Analyze below follows the same enable rule but is never highlighted here.
                    SetButtonGold(GenerateSoundOutputProfileButton, hasMappedOrLoadedMapping || hasExportedMapping);
                }

                if (AnalyzeSoundOutputProfileButton != null)
                {
                    AnalyzeSoundOutputProfileButton.IsEnabled = hasMappedOrLoadedMapping || hasExportedMapping;
                    SetButtonGold(AnalyzeSoundOutputProfileButton, false);
                }

                // The guide button is highlighted only when all zones are mapped, a CSV exists and
                // nothing changed since the last completed save, so a single edit after saving
                // drops the highlight.
                SetButtonGold(ViewSimHubGuideButton, mappingComplete && hasExportedMapping && !_mappingChangedSinceLastCompletedSave);

                // Keep the mapping-complete overlay in sync whenever mapping state changes.
                RefreshMappingCompleteOverlayState();
            }
            catch
            {
                // UI state refresh is best-effort.
            }
        }

        // Lower rig action dock state helper. The helper toggle is hidden while the mapping-complete overlay is shown.
        private void RefreshRigActionDockState()
        {
            try
            {
                // Both overlays are read from their current Visibility, so callers must change
                // overlay visibility before calling this for the dock labels to match.
                bool helperModalVisible = SimHubGuideOverlay != null && SimHubGuideOverlay.Visibility == Visibility.Visible;
                bool mappingCompleteVisible = MappingCompleteOverlay != null && MappingCompleteOverlay.Visibility == Visibility.Visible;
                // Guided mapping counts as active only while a target is selected, the target list
                // is non-empty, no same-channel decision is pending and the pulse repeat timer is
                // running; a stopped timer hides the Nothing felt button even if
                // _guidedMappingActive stays true.
                bool guidedActive = _guidedMappingActive && !_guidedAwaitingSameChannelDecision && _guidedTargetIndex >= 0 && _guidedTargets.Count > 0 && _guidedPulseRepeatTimer.IsEnabled;
                bool hasMappingContext = HasMappingOrProfileContext();

                if (GuidedNothingFeltButton != null)
                {
                    GuidedNothingFeltButton.Visibility = guidedActive ? Visibility.Visible : Visibility.Collapsed;
                    GuidedNothingFeltButton.Content = "Nothing felt / Next channel";
                    GuidedNothingFeltButton.IsEnabled = guidedActive;
                    SetButtonGold(GuidedNothingFeltButton, guidedActive);
                }

                // The helper button is hidden and disabled while the mapping-complete overlay is
                // visible, keeping the two modal branches apart from the dock as well.
                if (RigSimHubHelperButton != null)
                {
                    // Label reflects the modal state.
                    RigSimHubHelperButton.Visibility = mappingCompleteVisible ? Visibility.Collapsed : Visibility.Visible;
                    RigSimHubHelperButton.Content = helperModalVisible ? "Close SimHub Helper" : "SimHub Helper...";
                    RigSimHubHelperButton.IsEnabled = !mappingCompleteVisible;
                    // Highlighted while the helper is open, or when mapping context exists and no
                    // guided pass is running, so the highlight leaves this button while channels
                    // are being felt.
                    SetButtonGold(RigSimHubHelperButton, helperModalVisible || (hasMappingContext && !guidedActive));
                }

                if (SetupRailToggleButton != null)
                {
                    // The setup rail toggle is highlighted only before any mapping or profile
                    // context exists and while the rail is collapsed.
                    SetButtonGold(SetupRailToggleButton, !hasMappingContext && !_setupRailExpanded);
                }

                // Setup update notification is intentionally highlighted without replacing the normal setup flow.
                if (SetupUpdateButton != null)
                {
                    SetupUpdateButton.Visibility = _setupUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
                    SetButtonGold(SetupUpdateButton, _setupUpdateAvailable);
                }
            }
            catch
            {
                // UI state refresh is best-effort.
            }
        }

        
        /// <summary>
        /// Sets the helper guide text and enables the copy, save, generate and analyze buttons from
        /// whether the mapping log has lines. Unlike UpdateStartGuidedMappingButtonState it ignores
        /// an exported CSV, so when both run, the one called last decides IsEnabled for Generate
        /// and Analyze.
        /// </summary>
        private void UpdateSimHubGuideUi()
        {
            try
            {
                bool hasMapping = BuildMappingLogLines().Count > 0;

                if (SimHubGuideText != null)
                {
                    // BuildSimHubHelperText runs only when a mapping exists; otherwise a fixed
                    // prompt is shown.
                    SimHubGuideText.Text = hasMapping
                        ? BuildSimHubHelperText()
                        : "Finish a mapping to generate SimHub Helper instructions.";
                }

                if (OpenSwitchSimHubButton != null)
                {
                    // The inline open/switch button and the view button below are always collapsed
                    // by this method and left enabled.
                    OpenSwitchSimHubButton.Visibility = Visibility.Collapsed;
                    OpenSwitchSimHubButton.IsEnabled = true;
                }

                if (ViewSimHubGuideButton != null)
                {
                    // Keep the button uniform; do not switch labels after analysis.
                    ViewSimHubGuideButton.Content = "SimHub Helper...";
                    ViewSimHubGuideButton.IsEnabled = true;
                    ViewSimHubGuideButton.Visibility = Visibility.Collapsed;
                }

                if (GenerateSoundOutputProfileButton != null)
                {
                    GenerateSoundOutputProfileButton.IsEnabled = hasMapping;
                }

                if (AnalyzeSoundOutputProfileButton != null)
                {
                    AnalyzeSoundOutputProfileButton.IsEnabled = hasMapping;
                }

                if (CopySimHubGuideButton != null)
                {
                    CopySimHubGuideButton.IsEnabled = hasMapping;
                }

                if (SaveSimHubGuideButton != null)
                {
                    SaveSimHubGuideButton.IsEnabled = hasMapping;
                }
            }
            catch
            {
              }
        }
                /// <summary>
                /// Closes the helper modal when it is visible and opens it otherwise. If the
                /// visibility check throws, control falls through to ShowSimHubGuideOverlay.
                /// </summary>
                private void ToggleSimHubGuideOverlay()
                {
                        try
                        {
                                if (SimHubGuideOverlay != null && SimHubGuideOverlay.Visibility == Visibility.Visible)
                                {
                                        HideSimHubGuideOverlay();
                                        return;
                                }
                        }
                        catch
                        {
                        }

                        ShowSimHubGuideOverlay();
                }

        /// <summary>
        /// Opens the helper modal. The modal text, docs tab, license panel and footer state are
        /// filled before the overlay becomes visible, and RefreshRigActionDockState runs last so it
        /// sees the overlay as visible and labels the dock button Close SimHub Helper.
        /// </summary>
        private void ShowSimHubGuideOverlay()
        {
            try
            {
                // Build and place the content before showing the modal.
                string instructions = BuildSimHubHelperText();

                // Blank helper text keeps the modal closed and reports the reason in the status
                // line.
                if (string.IsNullOrWhiteSpace(instructions))
                {
                    if (MappingStatusText != null)
                    {
                        MappingStatusText.Text = "No SimHub Helper content is available yet. Finish or load a mapping first.";
                    }
                    return;
                }

                SetSimHubGuideModalText(instructions);
                EnsureOnlineDocsForSelectedSimHubHelperTab(false);
                RefreshRoutingDesignerLicenseUi();
                RefreshSimHubAnalysisActionPanel();
                RefreshSimHubHelperFooterButtonState();
                // The fresh-completion flag is cleared as the helper takes over from the
                // mapping-complete overlay, which is hidden next.
                _mappingCompleteOverlayFreshCompletion = false;

                // SimHub Helper and Mapping Complete are mutually exclusive modal branches.
                SetMappingCompleteOverlayVisible(false);

                if (SimHubGuideOverlay != null)
                {
                    SimHubGuideOverlay.Visibility = Visibility.Visible;
                }

                RefreshRigActionDockState();
            }
            catch (Exception ex)
            {
                if (MappingStatusText != null)
                {
                    MappingStatusText.Text = "Could not open SimHub Helper: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Collapses the helper first so the refreshes that follow see it hidden: the
        /// mapping-complete overlay is re-evaluated and the dock button returns to SimHub
        /// Helper....
        /// </summary>
        private void HideSimHubGuideOverlay()
        {
            try
            {
                if (SimHubGuideOverlay != null)
                {
                    SimHubGuideOverlay.Visibility = Visibility.Collapsed;
                }

                // Re-evaluate the mutually-exclusive mapping-complete branch after SimHub Helper closes.
                RefreshMappingCompleteOverlayState();
                RefreshRigActionDockState();
                RefreshSimHubHelperFooterButtonState();
            }
            catch
            {
                // UI state refresh is best-effort.
            }
        }

        private void CollapseSetupRailAfterHelperOpened()
        {
        }

        /// <summary>
        /// Rebuilds the modal text only while the helper is open; a closed modal gets fresh text
        /// from ShowSimHubGuideOverlay when it next opens.
        /// </summary>
        private void RefreshSimHubGuideOverlayText()
        {
            try
            {
                if (SimHubGuideOverlay != null && SimHubGuideOverlay.Visibility == Visibility.Visible)
                {
                    SetSimHubGuideModalText(BuildSimHubHelperText());
                }
            }
            catch
            {
                // UI state refresh is best-effort.
            }
        }

        /// <summary>
        /// Splits the guide at the open-SimHub step sentence, which appears in neither text block;
        /// the open-step button is toggled instead. Example: "Intro", the marker, then "2. Pick
        /// device" gives Before "Intro" and After "2. Pick device". Without the marker all text
        /// goes to Before and After is empty.
        /// </summary>
        private void SetSimHubGuideModalText(string guide)
        {
            try
            {
                // A null guide becomes empty so the IndexOf and Substring calls below work on a
                // string.
                string source = guide ?? string.Empty;
                const string openMarker = "1. Open or switch to SimHub using this step or the button below, then bring this helper back when needed.";
                string afterText = string.Empty;

                int openIndex = source.IndexOf(openMarker, StringComparison.OrdinalIgnoreCase);
                if (openIndex >= 0)
                {
                    // The marker is matched case-insensitively, and line breaks next to it are
                    // trimmed from both halves so no blank lines remain where the sentence was
                    // removed.
                    afterText = source.Substring(openIndex + openMarker.Length).TrimStart(new[] { '\r', '\n' });
                    source = source.Substring(0, openIndex).TrimEnd(new[] { '\r', '\n' });
                }

                // Controls are looked up by name with FindName, so a renamed XAML element makes
                // that step silently do nothing.
                var beforeControl = this.FindName("SimHubGuideModalTextBefore") as TextBlock;
                if (beforeControl != null)
                {
                    beforeControl.Text = string.IsNullOrWhiteSpace(source)
                        ? "Finish a mapping to generate SimHub Helper instructions."
                        : source;
                }

                var openStepButton = this.FindName("SimHubGuideModalOpenStepButton") as Button;
                if (openStepButton != null)
                {
                    // Visibility follows the original guide, not the trimmed Before text, so the
                    // button still shows when the marker starts the guide and Before is blank.
                    openStepButton.Visibility = string.IsNullOrWhiteSpace(guide)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }

                const string analysisMarker = "SimHub Helper ::: .sichannels profile analysis";
                // The analysis marker is searched only in the After part; everything from it
                // onward is cut from the inline text.
                int analysisIndex = afterText.IndexOf(analysisMarker, StringComparison.OrdinalIgnoreCase);
                if (analysisIndex >= 0)
                {
                    // Do not duplicate the analysis inline.
                    afterText = afterText.Substring(0, analysisIndex).TrimEnd(new[] { '\r', '\n' });
                }

                var afterControl = this.FindName("SimHubGuideModalTextAfter") as TextBlock;
                if (afterControl != null)
                {
                    afterControl.Text = afterText;
                }

                // The inline analysis heading and text are always hidden and cleared here;
                // RefreshSimHubAnalysisTabsVisibility then decides the tab view.
                var analysisHeading = this.FindName("SimHubGuideModalAnalysisHeading") as TextBlock;
                if (analysisHeading != null)
                {
                    analysisHeading.Visibility = Visibility.Collapsed;
                }

                var analysisText = this.FindName("SimHubGuideModalAnalysisText") as TextBlock;
                if (analysisText != null)
                {
                    analysisText.Text = string.Empty;
                    analysisText.Visibility = Visibility.Collapsed;
                }

                RefreshSimHubAnalysisTabsVisibility();
                RefreshRoutingDesignerLicenseUi();
            }
            catch
            {
                // On any failure the whole unsplit guide goes into Before and the analysis blocks
                // are hidden; the After block and open-step button keep whatever they showed
                // before.
                var fallback = this.FindName("SimHubGuideModalTextBefore") as TextBlock;
                if (fallback != null)
                {
                    fallback.Text = guide ?? string.Empty;
                }

                var analysisHeading = this.FindName("SimHubGuideModalAnalysisHeading") as TextBlock;
                if (analysisHeading != null)
                {
                    analysisHeading.Visibility = Visibility.Collapsed;
                }

                var analysisText = this.FindName("SimHubGuideModalAnalysisText") as TextBlock;
                if (analysisText != null)
                {
                    analysisText.Visibility = Visibility.Collapsed;
                }

                RefreshSimHubAnalysisTabsVisibility();
                RefreshRoutingDesignerLicenseUi();
            }
        }

                /// <summary>
                /// Saves the guide without status messages, then opens the saved file in Notepad;
                /// the existence check also covers a save that returned an empty path after
                /// failing.
                /// </summary>
                private void ViewSimHubGuideFile()
                {
                        try
                        {
                                string path = SaveSimHubGuideFile(false);

                                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                                {
                                        MappingStatusText.Text = "No SimHub Helper content is available yet. Finish or load a mapping first.";
                                        return;
                                }

                                // The path is wrapped in quotes so folders containing spaces reach
                                // Notepad as one argument.
                                Process.Start(new ProcessStartInfo
                                {
                                        FileName = "notepad.exe",
                                        Arguments = "\"" + path + "\"",
                                        UseShellExecute = true
                                });
                        }
                        catch (Exception ex)
                        {
                                MappingStatusText.Text = "Could not open SimHub Helper: " + ex.Message;
                        }
                }

                private void CopySimHubGuideToClipboard()
                {
                        try
                        {
                                // The guide is built fresh rather than read from the saved file,
                                // so the clipboard reflects the current mapping.
                                string guide = BuildSimHubHelperText();
                                if (string.IsNullOrWhiteSpace(guide))
                                {
                                        MappingStatusText.Text = "No SimHub Helper content is available yet. Finish or load a mapping first.";
                                        return;
                                }

                                // Clipboard errors, such as another process holding the clipboard
                                // open, reach the catch and are shown in the status line.
                                Clipboard.SetText(guide);
                                MappingStatusText.Text = "SimHub Helper guide copied to clipboard.";
                        }
                        catch (Exception ex)
                        {
                                MappingStatusText.Text = "Could not copy SimHub Helper guide: " + ex.Message;
                        }
                }

                /// <summary>
                /// Writes the current guide to the helper file path and returns that path, or an
                /// empty string when there is no guide or writing fails. showStatus controls only
                /// the status messages; the write and the UI refresh happen either way.
                /// </summary>
                private string SaveSimHubGuideFile(bool showStatus)
                {
                        try
                        {
                                string guide = BuildSimHubHelperText();
                                if (string.IsNullOrWhiteSpace(guide))
                                {
                                        if (showStatus && MappingStatusText != null)
                                        {
                                                MappingStatusText.Text = "No SimHub Helper content is available yet. Finish or load a mapping first.";
                                        }

                                        return string.Empty;
                                }

                                string path = GetSimHubGuideFilePath();
                                string folder = Path.GetDirectoryName(path);
                                if (!string.IsNullOrWhiteSpace(folder))
                                {
                                        // CreateDirectory does nothing when the folder already
                                        // exists, so this only matters for the first save.
                                        Directory.CreateDirectory(folder);
                                }

                                // WriteAllText replaces any earlier helper file at the same path.
                                File.WriteAllText(path, guide);
                                // _latestSimHubGuidePath is updated only after the write
                                // succeeded.
                                _latestSimHubGuidePath = path;

                                if (showStatus && MappingStatusText != null)
                                {
                                        MappingStatusText.Text = "SimHub Helper saved as " + Path.GetFileName(path) + ".";
                                }

                                UpdateSimHubGuideUi();
                                return path;
                        }
                        catch (Exception ex)
                        {
                                if (showStatus && MappingStatusText != null)
                                {
                                        MappingStatusText.Text = "Could not save SimHub Helper: " + ex.Message;
                                }

                                return string.Empty;
                        }
                }

        /// <summary>
        /// Prefers the SimHub export folder and falls back to the completed-mapping CSV folder when
        /// it is blank or its lookup throws; the file name is fixed, so each save replaces the
        /// previous file.
        /// </summary>
        private string GetSimHubGuideFilePath()
        {
            try
            {
                string folder = GetSimHubEvlerenExportFolderPath();
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = GetCompletedMappingCsvFolderPath();
                }
                return Path.Combine(folder, "EVLEREN_SimHub_Helper.txt");
            }
            catch
            {
                return Path.Combine(GetCompletedMappingCsvFolderPath(), "EVLEREN_SimHub_Helper.txt");
            }
        }

        /// <summary>
        /// Deletes the helper text file of the fixed name from the given folder; a blank folder or
        /// a missing file does nothing, and delete errors are ignored.
        /// </summary>
        private void DeleteObsoleteSimHubHelperTextFile(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return;
                string oldGuidePath = Path.Combine(folder, "EVLEREN_SimHub_Helper.txt");
                if (File.Exists(oldGuidePath))
                {
                    File.Delete(oldGuidePath);
                }
            }
            catch
            {
                // The SimHub Helper text file is obsolete; failure to remove the old file is not critical.
            }
        }

        /// <summary>
        /// Starts SimHub from a fixed install path, then polls for its window to bring to the
        /// front. It returns true once the start request is made even if focusing fails, and false
        /// when the executable is missing or starting throws.
        /// </summary>
        private bool OpenOrSwitchToSimHub()
        {
            try
            {
                string simHubPath = "C:\\Program Files (x86)\\SimHub\\SimHubWPF.exe";
                if (!File.Exists(simHubPath))
                {
                    MappingStatusText.Text = "SimHubWPF.exe was not found at " + simHubPath + ". Open SimHub manually, then go to ShakeIt Bass Shakers > Sound Output.";
                    return false;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = simHubPath,
                    UseShellExecute = true
                });

                bool focused = false;
                // Up to eight attempts with sleeps of 180 ms, then 260 ms, so about 2 seconds of
                // waiting on the calling thread before giving up, plus any pauses inside
                // TrySwitchToRunningSimHub.
                for (int i = 0; i < 8; i++)
                {
                    try { Thread.Sleep(i == 0 ? 180 : 260); } catch { }
                    if (TrySwitchToRunningSimHub())
                    {
                        focused = true;
                        break;
                    }
                }

                MappingStatusText.Text = focused
                    ? "Switched to SimHub. Go to ShakeIt Bass Shakers > Sound Output and use Custom channel map."
                    : "Opened/sent request to SimHub. If it stays behind another window, select the main SimHub window manually.";
                return true;
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Could not open/switch to SimHub: " + ex.Message;
                return false;
            }
        }

        // Prefer the actual exe-backed process windows, with SimHub-ish titles/classes if present.
        private bool TrySwitchToRunningSimHub()
        {
            try
            {
                // Candidates from both process names share one list, and AddSimHubWindowCandidate
                // drops duplicate handles, so a window found both by enumeration and as
                // MainWindowHandle is scored once.
                var candidates = new List<SimHubWindowCandidate>();

                foreach (string processName in new[] { "SimHubWPF", "SimHub" })
                {
                    Process[] processes;
                    // A process-name lookup that throws skips that name only.
                    try { processes = Process.GetProcessesByName(processName); }
                    catch { continue; }

                    foreach (Process process in processes)
                    {
                        try
                        {
                            // Capture every top-level window owned by the SimHub process, including
                            // empty-title WPF/HwndWrapper windows.
                            CollectProcessWindows(process, candidates);

                            IntPtr mainHandle = process.MainWindowHandle;
                            if (mainHandle != IntPtr.Zero)
                            {
                                // The main window handle is offered again and is kept only if
                                // enumeration did not already add it.
                                AddSimHubWindowCandidate(process, mainHandle, candidates);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                SimHubWindowCandidate best = null;
                foreach (var candidate in candidates)
                {
                    if (candidate == null || candidate.Handle == IntPtr.Zero) continue;
                    // Strict greater-than keeps the earliest candidate on ties, so SimHubWPF
                    // windows, collected first, win ties over SimHub ones.
                    if (best == null || candidate.Score > best.Score)
                    {
                        best = candidate;
                    }
                }

                // Candidates scoring 45 to 69 are collected but never focused; 70 is the focus
                // threshold. Example: a visible, unowned, untitled HwndWrapper in SimHubWPF scores
                // 45 - 12 + 35 + 15 + 55 = 138 and is focused.
                if (best != null && best.Handle != IntPtr.Zero && best.Score >= 70)
                {
                    BringWindowToFront(best.Handle);
                    try { Thread.Sleep(160); } catch { }

                    // One retry after a short UI beat.
                    BringWindowToFront(best.Handle);
                    try { Thread.Sleep(120); } catch { }

                    try
                    {
                        // Success means the window is visible after two front attempts; a throwing
                        // visibility check is also treated as success.
                        if (IsWindowVisible(best.Handle)) return true;
                    }
                    catch
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when no candidate scores 70 or more, the best window is not visible, or
            // anything above throws.
            return false;
        }

        /// <summary>
        /// Walks all top-level windows with the Win32 EnumWindows callback and offers each window
        /// owned by this process id to AddSimHubWindowCandidate.
        /// </summary>
        private static void CollectProcessWindows(Process process, List<SimHubWindowCandidate> candidates)
        {
            if (process == null || candidates == null) return;

            uint pid;
            // If the process id can't be read, the process is skipped.
            try { pid = (uint)process.Id; }
            catch { return; }

            try
            {
                EnumWindows(delegate (IntPtr hWnd, IntPtr lParam)
                {
                    try
                    {
                        if (hWnd == IntPtr.Zero) return true;

                        uint windowPid;
                        GetWindowThreadProcessId(hWnd, out windowPid);
                        if (windowPid != pid) return true;

                        AddSimHubWindowCandidate(process, hWnd, candidates);
                    }
                    catch
                    {
                    }

                    // Returning true continues enumeration, so an exception on one window doesn't
                    // stop the scan of the rest.
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a window to the shared candidate list at most once, scored by ScoreSimHubWindow;
        /// handles already listed and windows scoring below 45 are dropped. Title, class and
        /// visibility fall back to empty or false when their reads fail.
        /// </summary>
        private static void AddSimHubWindowCandidate(Process process, IntPtr hWnd, List<SimHubWindowCandidate> candidates)
        {
            try
            {
                if (process == null || hWnd == IntPtr.Zero || candidates == null) return;

                foreach (var existing in candidates)
                {
                    if (existing != null && existing.Handle == hWnd) return;
                }

                string title = SafeGetWindowTitle(hWnd);
                string className = SafeGetWindowClassName(hWnd);

                bool visible = false;
                IntPtr owner = IntPtr.Zero;
                try { visible = IsWindowVisible(hWnd); } catch { }
                // GW_OWNER gives a non-zero handle for owned windows such as dialogs, which
                // ScoreSimHubWindow penalizes by 35.
                try { owner = GetWindow(hWnd, GW_OWNER); } catch { }

                int score = ScoreSimHubWindow(process.ProcessName, title, className, visible, owner != IntPtr.Zero);
                // Example: an untitled, invisible window with a non-HwndWrapper class in a SimHub
                // process scores 35 - 12 = 23 and is dropped.
                if (score < 45) return;

                candidates.Add(new SimHubWindowCandidate
                {
                    Handle = hWnd,
                    Title = title ?? string.Empty,
                    ClassName = className ?? string.Empty,
                    ProcessName = process.ProcessName ?? string.Empty,
                    Visible = visible,
                    HasOwner = owner != IntPtr.Zero,
                    Score = score
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sizes the buffer to the reported length plus one for the terminating null that
        /// GetWindowText counts in its limit; a length of zero or less returns empty without
        /// reading the text.
        /// </summary>
        private static string SafeGetWindowTitle(IntPtr hWnd)
        {
            try
            {
                int length = GetWindowTextLength(hWnd);
                if (length <= 0) return string.Empty;

                StringBuilder sb = new StringBuilder(length + 1);
                GetWindowText(hWnd, sb, sb.Capacity);
                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses a 256-character buffer, the usual Win32 limit for class names; a zero return from
        /// GetClassName means failure and yields an empty string.
        /// </summary>
        private static string SafeGetWindowClassName(IntPtr hWnd)
        {
            try
            {
                StringBuilder sb = new StringBuilder(256);
                return GetClassName(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Additive score for how likely a window is the main SimHub window: process name adds 45
        /// or 35, the title up to 150, an HwndWrapper class and visibility add more, and ownership
        /// or dashboard and overlay words subtract heavily. Example: SimHubWPF, title "SimHub - x",
        /// HwndWrapper class, visible, unowned: 45 + 150 + 35 + 15 = 245.
        /// </summary>
        private static int ScoreSimHubWindow(string processName, string title, string className, bool visible, bool hasOwner)
        {
            int score = 0;

            // Inputs are null-safe and trimmed, so a title of only spaces counts as blank.
            string procName = (processName ?? string.Empty).Trim();
            string windowTitle = (title ?? string.Empty).Trim();
            string windowClass = (className ?? string.Empty).Trim();

            if (string.Equals(procName, "SimHubWPF", StringComparison.OrdinalIgnoreCase)) score += 45;
            if (string.Equals(procName, "SimHub", StringComparison.OrdinalIgnoreCase)) score += 35;

            // Only the first matching title rule applies, checked from most to least specific.
            if (windowTitle.StartsWith("SimHub -", StringComparison.OrdinalIgnoreCase)) score += 150;
            else if (windowTitle.Equals("SimHub", StringComparison.OrdinalIgnoreCase)) score += 115;
            else if (windowTitle.IndexOf("SimHub", StringComparison.OrdinalIgnoreCase) >= 0) score += 75;
            else if (windowTitle.Length == 0) score -= 12; // SimHub WPF often exposes a blank-titled HwndWrapper.

            if (windowClass.IndexOf("HwndWrapper", StringComparison.OrdinalIgnoreCase) >= 0) score += 35;
            if (windowClass.IndexOf("WindowsForms", StringComparison.OrdinalIgnoreCase) >= 0) score += 10;

            if (visible) score += 15;
            if (hasOwner) score -= 35;

            // Avoid attaching to game dashboards/overlays when they advertise SimHub in their title.
            if (windowTitle.IndexOf("Dash", StringComparison.OrdinalIgnoreCase) >= 0) score -= 220;
            // A title containing "Dashboard" also contains "Dash", so it loses 440 in total;
            // "SimHub Dashboard" in a visible SimHubWPF HwndWrapper scores 45 + 75 + 35 + 15 - 440
            // = -270.
            if (windowTitle.IndexOf("Dashboard", StringComparison.OrdinalIgnoreCase) >= 0) score -= 220;
            if (windowTitle.IndexOf("Overlay", StringComparison.OrdinalIgnoreCase) >= 0) score -= 160;
            if (windowTitle.IndexOf("WebView", StringComparison.OrdinalIgnoreCase) >= 0) score -= 80;
            if (windowTitle.IndexOf("Assetto", StringComparison.OrdinalIgnoreCase) >= 0) score += 12;

            // A process-owned HwndWrapper without a title is still generally the useful SimHub WPF root.
            if (windowTitle.Length == 0 && windowClass.IndexOf("HwndWrapper", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The +55 applies only to the two SimHub process names; with the blank-title -12
                // it nets +43 for such windows.
                if (string.Equals(procName, "SimHubWPF", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(procName, "SimHub", StringComparison.OrdinalIgnoreCase))
                {
                    score += 55;
                }
            }

            return score;
        }

        /// <summary>
        /// Starts the executable path of the first running SimHub process whose module file exists
        /// and returns true right after that start, trying SimHubWPF processes first. Reading
        /// MainModule can throw, for example across process bitness or access limits, and that
        /// process is then skipped.
        /// </summary>
        private bool TryNudgeRunningSimHubByExecutable()
        {
            try
            {
                foreach (string processName in new[] { "SimHubWPF", "SimHub" })
                {
                    Process[] processes;
                    try { processes = Process.GetProcessesByName(processName); }
                    catch { continue; }

                    foreach (Process process in processes)
                    {
                        try
                        {
                            string fileName = process.MainModule != null ? process.MainModule.FileName : string.Empty;
                            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
                            {
                                continue;
                            }

                            Process.Start(new ProcessStartInfo
                            {
                                FileName = fileName,
                                UseShellExecute = true
                            });
                            return true;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries four install locations in order, SimHubWPF.exe before SimHub.exe and Program Files
        /// (x86) before Program Files, and starts the first that exists. It returns true once a
        /// start was attempted, whether or not focusing worked, and false when no candidate exists
        /// or starting throws.
        /// </summary>
        private bool TryStartKnownSimHubPath()
        {
            try
            {
                string[] candidates = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SimHub", "SimHubWPF.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SimHub", "SimHubWPF.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SimHub", "SimHub.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SimHub", "SimHub.exe")
                };

                foreach (string candidate in candidates)
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    {
                        Process started = Process.Start(new ProcessStartInfo
                        {
                            FileName = candidate,
                            UseShellExecute = true
                        });

                        try
                        {
                            if (started != null)
                            {
                                // Waits up to 4000 ms for the new process to become idle for input
                                // so MainWindowHandle has a chance to be set; failures here are
                                // ignored.
                                started.WaitForInputIdle(4000);
                                IntPtr h = started.MainWindowHandle;
                                if (h != IntPtr.Zero)
                                {
                                    BringWindowToFront(h);
                                }
                            }
                        }
                        catch
                        {
                        }

                        // The scored window scan runs as well, whether or not the direct handle
                        // was found.
                        try { TrySwitchToRunningSimHub(); } catch { }
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns BuildSimHubSoundOutputGuide; if the first call throws it is called once more,
        /// and a second exception reaches the caller.
        /// </summary>
        private string BuildSimHubHelperText()
        {
            try
            {
                return BuildSimHubSoundOutputGuide();
            }
            catch
            {
                return BuildSimHubSoundOutputGuide();
            }
        }

        /// <summary>
        /// Applies the license state to the routing designer status texts and the three licensed
        /// action buttons, then redraws the workspace panel. RefreshRoutingDesignerWorkspace loads
        /// the license state again itself, so each call reads the entitlement store twice.
        /// </summary>
        private void RefreshRoutingDesignerLicenseUi()
        {
            try
            {
                RoutingDesignerLicenseState state = BuildRoutingDesignerLicenseState();

                if (RoutingDesignerLicenseStatusText != null)
                {
                    RoutingDesignerLicenseStatusText.Text = state.StatusText;
                }

                if (RoutingDesignerLicenseDetailText != null)
                {
                    RoutingDesignerLicenseDetailText.Text = state.DetailText;
                }

                bool unlocked = state.IsLicensed;

                if (RoutingDesignerReplayPreviewButton != null)
                {
                    RoutingDesignerReplayPreviewButton.IsEnabled = unlocked;
                }

                if (RoutingDesignerPresetsButton != null)
                {
                    RoutingDesignerPresetsButton.IsEnabled = unlocked;
                }

                if (RoutingDesignerExportButton != null)
                {
                    RoutingDesignerExportButton.IsEnabled = unlocked;
                }

                RefreshRoutingDesignerWorkspace();
            }
            catch
            {
                // License/UI refresh is best-effort and should never interrupt the guided setup flow.
            }
        }

        /// <summary>
        /// Picks the workspace panel text: locked text when unlicensed, otherwise by
        /// _routingDesignerWorkspace matched case-insensitively against Replay, Presets and
        /// Generate. Any other value, including blank read as Home, gets the Select a tool text.
        /// </summary>
        private void RefreshRoutingDesignerWorkspace()
        {
            try
            {
                RoutingDesignerLicenseState state = BuildRoutingDesignerLicenseState();
                string workspace = string.IsNullOrWhiteSpace(_routingDesignerWorkspace) ? "Home" : _routingDesignerWorkspace.Trim();
                string profileName = string.IsNullOrWhiteSpace(_latestSimHubProfilePath) ? "No profile analyzed" : Path.GetFileName(_latestSimHubProfilePath);
                // The cached mapping CSV path is preferred; the lookup runs only when that field
                // is blank.
                string mapPath = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath) ? _latestCompletedMappingCsvPath : GetLatestCompletedMappingCsvPath();
                string mapName = string.IsNullOrWhiteSpace(mapPath) ? "No physical map loaded" : Path.GetFileName(mapPath);
                string preset = string.IsNullOrWhiteSpace(_routingDesignerSelectedPreset) ? "No preset selected" : _routingDesignerSelectedPreset;

                // Without a license the chosen workspace is ignored and the locked text is shown.
                if (!state.IsLicensed)
                {
                    SetRoutingDesignerWorkspaceText(
                        "Locked",
                        "Generate starter profile and profile analysis remain available.",
                        "Validate in the plugin, then refresh.",
                        "Refresh license",
                        "Analyze profile");
                    return;
                }

                if (string.Equals(workspace, "Replay", StringComparison.OrdinalIgnoreCase))
                {
                    SetRoutingDesignerWorkspaceText(
                        "Configure",
                        "Map: " + mapName + " | Profile: " + profileName,
                        "Manual routing workspace. Next: replay-assisted audition and effect routing edits.",
                        "Analyze profile",
                        "Open folder");
                    return;
                }

                if (string.Equals(workspace, "Presets", StringComparison.OrdinalIgnoreCase))
                {
                    SetRoutingDesignerWorkspaceText(
                        "Presets",
                        "Map: " + mapName + " | Selected preset: " + preset,
                        "Choose a starter routing shape, then configure or export.",
                        "Select 2ch Pedal + Seat",
                        "Select 4 Corner");
                    return;
                }

                if (string.Equals(workspace, "Generate", StringComparison.OrdinalIgnoreCase))
                {
                    SetRoutingDesignerWorkspaceText(
                        "Generate profile",
                        "Map: " + mapName + " | Profile: " + profileName + " | Preset: " + preset,
                        "Advanced export workspace for .sichannels variants.",
                        "Choose preset",
                        "Open folder");
                    return;
                }

                SetRoutingDesignerWorkspaceText(
                    "Select a tool",
                    "Map: " + mapName + " | Profile: " + profileName,
                    "Generate advanced variants, configure manually, or start from presets.",
                    "Analyze profile",
                    "Open folder");
            }
            catch
            {
                // UI refresh is best-effort and should not interrupt guided setup.
            }
        }

        /// <summary>
        /// Null arguments become empty text, and each missing control is skipped.
        /// </summary>
        private void SetRoutingDesignerWorkspaceText(string title, string context, string body, string primaryButton, string secondaryButton)
        {
            try
            {
                if (RoutingDesignerWorkspaceTitleText != null) RoutingDesignerWorkspaceTitleText.Text = title ?? string.Empty;
                if (RoutingDesignerWorkspaceContextText != null) RoutingDesignerWorkspaceContextText.Text = context ?? string.Empty;
                if (RoutingDesignerWorkspaceBodyText != null) RoutingDesignerWorkspaceBodyText.Text = body ?? string.Empty;
                if (RoutingDesignerWorkspacePrimaryButton != null) RoutingDesignerWorkspacePrimaryButton.Content = primaryButton ?? string.Empty;
                if (RoutingDesignerWorkspaceSecondaryButton != null) RoutingDesignerWorkspaceSecondaryButton.Content = secondaryButton ?? string.Empty;
            }
            catch
            {
                // UI text refresh is best-effort.
            }
        }

        /// <summary>
        /// Reads the entitlement store and maps it to a state that is licensed only when the
        /// entitlement has the RoutingDesigner feature; a blank edition name shows as Licensed.
        /// </summary>
        private RoutingDesignerLicenseState BuildRoutingDesignerLicenseState()
        {
            try
            {
                // Read the shared entitlement store written by the plugin.
                EVLEREN.Core.Licensing.LicenseEntitlement entitlement = EVLEREN.Core.Licensing.LicenseEntitlementStore.Load();

                if (entitlement.HasFeature("RoutingDesigner"))
                {
                    string edition = string.IsNullOrWhiteSpace(entitlement.EditionName) ? "Licensed" : entitlement.EditionName.Trim();
                    return new RoutingDesignerLicenseState
                    {
                        IsLicensed = true,
                        EditionName = edition,
                        StatusText = "Licensed tools unlocked: " + edition,
                        DetailText = string.Empty
                    };
                }

                // The entitlement's own status text is preferred and a non-blank source is
                // appended; status "Expired" with source "cache" gives "Expired Source: cache.".
                string detail = string.IsNullOrWhiteSpace(entitlement.StatusText)
                    ? "Validate or refresh your license in the EVLEREN plugin, then refresh this tab."
                    : entitlement.StatusText;

                if (!string.IsNullOrWhiteSpace(entitlement.Source))
                {
                    detail += " Source: " + entitlement.Source + ".";
                }

                return new RoutingDesignerLicenseState
                {
                    IsLicensed = false,
                    EditionName = "Free",
                    StatusText = "Locked: EVLEREN licensed edition required",
                    DetailText = detail
                };
            }
            catch
            {
                // Any failure reading the store yields a locked state, so an error never unlocks
                // the tools.
                return new RoutingDesignerLicenseState
                {
                    IsLicensed = false,
                    EditionName = "Free",
                    StatusText = "Locked: license state unavailable",
                    DetailText = "Could not read the shared EVLEREN entitlement store. Validate or refresh your license in the EVLEREN plugin, then refresh this tab."
                };
            }
        }
    }
}
