/*
 * Runs the guided shaker-mapping flow in the setup window. It pulses audio channels on the
 * selected output device and records which rig zones the user reports feeling, keeping draft lines
 * in a dictionary keyed by zone display name. It then saves the finished map as a CSV. Shared
 * flags tie the steps together: `_guidedMappingActive`, `_guidedAwaitingSameChannelDecision`,
 * `_guidedTargetIndex`, `_mappingChangedSinceLastCompletedSave` and
 * `_mappingCompleteOverlayFreshCompletion`. Every button, prompt and overlay is recomputed from
 * these flags. The same-channel decision overlay and the mapping-complete overlay hide each other
 * when shown. After every visibility change, the dim layer and the action dock are recalculated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVLEREN.Core;
using EVLEREN.Core.Setup;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.UI;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Re-pulses the current guided target so the user can assign a second shaker that shares
        /// the channel. Outside guided mapping it only refreshes the buttons and text. The pending
        /// decision is cleared and the overlay hidden before pulsing. The repeat timer is stopped
        /// so the manual pulse starts a fresh repeat cycle. If the pulse cannot be fired, the
        /// method returns with the timer still stopped, and the pulse method's own status text
        /// stays on screen.
        /// </summary>
        private void ContinueCurrentChannelForAnotherShaker()
        {
            try
            {
                if (!_guidedMappingActive)
                {
                    RefreshMappingProofUi();
                    return;
                }

                _guidedAwaitingSameChannelDecision = false;
                SetGuidedDecisionOverlayVisible(false);
                StopGuidedPulseRepeatTimer();
                if (!FireCurrentGuidedTargetPulse()) return;

                AudioPulseTarget currentTarget = GetCurrentGuidedTarget();
                MappingPromptText.Text = (currentTarget != null ? currentTarget.DisplayName : "Current channel") + " is pulsing again. Click another shaker that also moves, or press Esc / Nothing felt to move on.";
                MappingStatusText.Text = BuildGuidedProgressText();
                StartGuidedPulseRepeatTimer();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Same-channel test failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Same re-pulse as the method above, but it hides the overlay through
        /// `ApplySameChannelDecisionState`, which also refreshes the next-step caption. The prompt
        /// asks the user to check the other selected shaker positions while the channel keeps
        /// pulsing.
        /// </summary>
        private void RepeatCurrentChannelForVerification()
        {
            try
            {
                if (!_guidedMappingActive)
                {
                    RefreshMappingProofUi();
                    return;
                }

                _guidedAwaitingSameChannelDecision = false;
                ApplySameChannelDecisionState(false);
                StopGuidedPulseRepeatTimer();
                if (!FireCurrentGuidedTargetPulse()) return;

                AudioPulseTarget currentTarget = GetCurrentGuidedTarget();
                MappingPromptText.Text = "Still pulsing " + (currentTarget != null ? currentTarget.DisplayName : "the current channel") + ". Put your hand on the other selected shaker positions. Click another selected shaker if it moves, or press Esc / Nothing felt to continue.";
                MappingStatusText.Text = BuildGuidedProgressText();
                StartGuidedPulseRepeatTimer();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Retest failed: " + ex.Message;
            }
        }


        /// <summary>
        /// Picks the caption for the "no" answer in the same-channel decision. Example: 4 installed
        /// and 4 mapped gives "No, finished". With 2 targets and `_guidedTargetIndex` at 1 (the
        /// last target) it gives "No, next device". Otherwise, or if any check throws, it falls
        /// back to "No, next channel".
        /// </summary>
        private string GetGuidedNextChannelCaption()
        {
            try
            {
                if (_installedZoneIds.Count > 0 && CountMappedInstalledZones() >= _installedZoneIds.Count)
                    return "No, finished";

                if (_guidedTargets.Count > 0 && _guidedTargetIndex >= _guidedTargets.Count - 1)
                    return "No, next device";
            }
            catch
            {
            }

            return "No, next channel";
        }

        /// <summary>
        /// Pushes the current next-step caption to both the setup panel and the overlay button. The
        /// panel's built-in decision control is hidden whatever `visible` is; only the overlay
        /// follows the flag.
        /// </summary>
        private void ApplySameChannelDecisionState(bool visible)
        {
            try
            {
                string nextChoiceText = GetGuidedNextChannelCaption();

                if (SetupMappingPanel != null)
                {
                    SetupMappingPanel.SetGuidedNextChannelCaption(nextChoiceText);
                    SetupMappingPanel.SetSameChannelDecisionVisible(false);
                }

                SetGuidedDecisionOverlayCaption(nextChoiceText);
                SetGuidedDecisionOverlayVisible(visible);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A blank or whitespace caption falls back to the default "No, next channel" label.
        /// </summary>
        private void SetGuidedDecisionOverlayCaption(string caption)
        {
            try
            {
                if (GuidedDecisionNextButton != null)
                {
                    GuidedDecisionNextButton.Content = string.IsNullOrWhiteSpace(caption) ? "No, next channel" : caption;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Showing the decision overlay collapses the mapping-complete overlay, but hiding it does
        /// not bring that overlay back. The dim layer and dock refresh run last because they read
        /// the overlays' current `Visibility`.
        /// </summary>
        private void SetGuidedDecisionOverlayVisible(bool visible)
        {
            try
            {
                if (visible && MappingCompleteOverlay != null)
                    MappingCompleteOverlay.Visibility = Visibility.Collapsed;

                if (GuidedDecisionOverlay != null)
                    GuidedDecisionOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

                if (!visible && SetupMappingPanel != null)
                {
                    SetupMappingPanel.SetSameChannelDecisionVisible(false);
                }

                RefreshRigActionDimOverlay();
                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The dim layer is visible while either overlay is visible and collapsed otherwise. A
        /// missing element counts as not visible.
        /// </summary>
        private void RefreshRigActionDimOverlay()
        {
            try
            {
                bool shouldShow =
                    (GuidedDecisionOverlay != null && GuidedDecisionOverlay.Visibility == Visibility.Visible) ||
                    (MappingCompleteOverlay != null && MappingCompleteOverlay.Visibility == Visibility.Visible);

                if (RigActionDimOverlay != null)
                {
                    RigActionDimOverlay.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirror of `SetGuidedDecisionOverlayVisible`: showing the completion overlay collapses
        /// the decision overlay, then the dim layer and dock are recalculated.
        /// </summary>
        private void SetMappingCompleteOverlayVisible(bool visible)
        {
            try
            {
                if (visible && GuidedDecisionOverlay != null)
                    GuidedDecisionOverlay.Visibility = Visibility.Collapsed;

                if (MappingCompleteOverlay != null)
                    MappingCompleteOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

                RefreshRigActionDimOverlay();
                RefreshRigActionDockState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides which completion button, if any, the overlay offers and whether the overlay
        /// shows at all. Only installed zones with a draft line count as mapped, and layout
        /// selection mode never counts as complete.
        /// </summary>
        private void RefreshMappingCompleteOverlayState()
        {
            try
            {
                int installedCount = _installedZoneIds.Count;
                int mappedCount = CountMappedInstalledZones();
                bool mappingComplete = !_layoutSelectionMode && installedCount > 0 && mappedCount >= installedCount;
                bool guidedMappingInProgress = _guidedMappingActive || _guidedAwaitingSameChannelDecision;
                bool simHubGuideVisible = SimHubGuideOverlay != null && SimHubGuideOverlay.Visibility == Visibility.Visible;
                bool completedMappingCsvSaved = !string.IsNullOrWhiteSpace(GetLatestCompletedMappingCsvPath());
                // Finish is offered when the map is complete, has changed since the last completed
                // save, and the fresh-completion flag is set. Example: 3 installed, 3 mapped,
                // changed true, fresh true shows the gold Finish button.
                bool showFreshCompletion = mappingComplete && _mappingChangedSinceLastCompletedSave && _mappingCompleteOverlayFreshCompletion;

                // After Finish saves the CSV and clears the changed flag, the same overlay swaps
                // to the SimHub guide button. This needs a saved CSV path. Because one case
                // requires "changed" and the other "not changed", the two buttons cannot both be
                // shown.
                bool showSimHubGuideAfterSave = mappingComplete && completedMappingCsvSaved && !_mappingChangedSinceLastCompletedSave && _mappingCompleteOverlayFreshCompletion;

                if (MappingCompleteFinishButton != null)
                {
                    MappingCompleteFinishButton.Visibility = showFreshCompletion ? Visibility.Visible : Visibility.Collapsed;
                    MappingCompleteFinishButton.IsEnabled = showFreshCompletion;
                    SetButtonGold(MappingCompleteFinishButton, showFreshCompletion);
                }
                    
                if (MappingCompleteSimHubGuideButton != null)
                {
                    MappingCompleteSimHubGuideButton.Visibility = showSimHubGuideAfterSave ? Visibility.Visible : Visibility.Collapsed;
                    MappingCompleteSimHubGuideButton.IsEnabled = showSimHubGuideAfterSave;
                    SetButtonGold(MappingCompleteSimHubGuideButton, showSimHubGuideAfterSave);
                }
                    
                // The hint text and button panel are looked up by name at runtime, so a layout
                // without them is skipped rather than failing.
                TextBlock mappingCompleteHintText = FindName("MappingCompleteHintText") as TextBlock;
                if (mappingCompleteHintText != null)
                {
                    mappingCompleteHintText.Text = showSimHubGuideAfterSave ? "Open the SimHub Helper to finish Sound Output setup." : "Finish the mapping to save it and unlock the SimHub Helper.";
                }
                    
                WrapPanel mappingCompleteButtonPanel = FindName("MappingCompleteButtonPanel") as WrapPanel;
                if (mappingCompleteButtonPanel != null)
                {
                    mappingCompleteButtonPanel.HorizontalAlignment = HorizontalAlignment.Center;
                }
                    
                // The overlay stays hidden while a guided run or its pending decision is in
                // progress, or while the SimHub guide overlay is open, even if a button would
                // qualify.
                SetMappingCompleteOverlayVisible(mappingComplete && !guidedMappingInProgress && !simHubGuideVisible && (showFreshCompletion || showSimHubGuideAfterSave));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the guided run past the current channel. Completion is checked before the index
        /// moves, so a run that has already covered every installed zone ends immediately.
        /// Otherwise the index advances. Stepping past the last target hands off to
        /// `AddOutputDeviceForGuidedMapping`; any other index pulses the new current target.
        /// </summary>
        private void AdvanceGuidedMappingToNextChannel()
        {
            try
            {
                if (!_guidedMappingActive)
                {
                    RefreshMappingProofUi();
                    return;
                }

                _guidedAwaitingSameChannelDecision = false;
                SetGuidedDecisionOverlayVisible(false);
                StopGuidedPulseRepeatTimer();

                if (_installedZoneIds.Count > 0 && CountMappedInstalledZones() >= _installedZoneIds.Count)
                {
                    CompleteGuidedMappingFlow("Mapping complete. Use SimHub Helper to finish Sound Output setup, or change output device and restart mapping if you want to revise anything.");
                    return;
                }

                _guidedTargetIndex++;
                if (_guidedTargetIndex >= _guidedTargets.Count)
                {
                    AddOutputDeviceForGuidedMapping();
                    return;
                }

                PulseCurrentGuidedTarget();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Next-channel step failed: " + ex.Message;
            }
        }


        /// <summary>
        /// Ends the guided run. `_guidedMappingActive` and the pending-decision flag are cleared
        /// before `RefreshMappingCompleteOverlayState` runs, because that method suppresses the
        /// overlay while either is set. Setting the fresh-completion flag is what lets the overlay
        /// offer Finish. The index returns to -1, meaning no current target. Confirm and Repeat are
        /// disabled, while Clear and Finish stay enabled only if at least one installed zone is
        /// mapped.
        /// </summary>
        private void CompleteGuidedMappingFlow(string message)
        {
            try
            {
                StopGuidedPulseRepeatTimer();
                _guidedMappingActive = false;
                _guidedAwaitingSameChannelDecision = false;
                SetGuidedDecisionOverlayVisible(false);
                _guidedTargetIndex = -1;
                _mappingCompleteOverlayFreshCompletion = true;
                MappingPromptText.Text = message;
                MappingStatusText.Text = BuildGuidedProgressText();
                ClearActivePulseStatusText();
                if (MappingConfirmButton != null) MappingConfirmButton.IsEnabled = false;
                if (MappingRepeatButton != null) MappingRepeatButton.IsEnabled = false;
                if (MappingClearButton != null) MappingClearButton.IsEnabled = CountMappedInstalledZones() > 0;
                if (FinishMappingButton != null) FinishMappingButton.IsEnabled = CountMappedInstalledZones() > 0;
                RefreshMappingCompleteOverlayState();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Builds the progress line shown under the prompt. Example: 5 installed and 2 mapped gives
        /// "Mapped 2 of 5 selected shaker(s).", the hint about adding another device, then
        /// "Remaining:" and the bulleted names of the 3 unmapped zones. No installed zones, no
        /// mappings, or all mapped each return a short fixed message instead.
        /// </summary>
        private string BuildGuidedProgressText()
        {
            try
            {
                int installedCount = _installedZoneIds.Count;
                int mappedCount = CountMappedInstalledZones();
                if (installedCount <= 0) return "No shakers selected yet.";
                if (mappedCount <= 0) return "No assignments captured yet. Click the rig zone where the pulse is felt.";
                if (mappedCount >= installedCount) return "All " + installedCount + " selected shaker(s) have mappings.";

                string remainingText = BuildRemainingInstalledZoneListText();
                string hardwareExpansionText = " Need more channels or another amp? Select another output device above and start mapping again.";
                if (!string.IsNullOrWhiteSpace(remainingText))
                {
                    return "Mapped " + mappedCount + " of " + installedCount + " selected shaker(s)." + hardwareExpansionText + Environment.NewLine + "Remaining:" + Environment.NewLine + remainingText;
                }

                return "Mapped " + mappedCount + " of " + installedCount + " selected shaker(s)." + hardwareExpansionText;
            }
            catch
            {
                // Fallback if building the text throws; `CountMappedInstalledZones` catches its
                // own errors, so this path still returns text.
                return CountMappedInstalledZones() + " guided assignment(s) captured.";
            }
        }


        /// <summary>
        /// Counts installed zones that have a draft line. Each zone id is turned into its display
        /// name, and that name is looked up in `_draftMappingLinesByZoneId`. Zones whose display
        /// name is blank are skipped. Example: installed a, b, c with draft keys for the display
        /// names of a and c gives 2. If the loop throws, the raw draft count is returned instead.
        /// </summary>
        private int CountMappedInstalledZones()
        {
            try
            {
                int count = 0;
                foreach (string zoneId in _installedZoneIds)
                {
                    string displayName = RigSetupMappingCsv.FormatZoneDisplayName(zoneId);
                    if (string.IsNullOrWhiteSpace(displayName)) continue;
                    if (_draftMappingLinesByZoneId.ContainsKey(displayName)) count++;
                }
                return count;
            }
            catch
            {
                return _draftMappingLinesByZoneId.Count;
            }
        }

        /// <summary>
        /// Lists installed zones with no draft line, sorted case-insensitively and prefixed with "-
        /// ", one per line. It returns an empty string when none remain, which makes
        /// `BuildGuidedProgressText` drop the "Remaining:" block.
        /// </summary>
        private string BuildRemainingInstalledZoneListText()
        {
            try
            {
                List<string> remainingDisplayNames = new List<string>();
                if (_installedZoneIds != null)
                {
                    foreach (string zoneId in _installedZoneIds)
                    {
                        string displayName = RigSetupMappingCsv.FormatZoneDisplayName(zoneId);
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        if (!_draftMappingLinesByZoneId.ContainsKey(displayName)) remainingDisplayNames.Add(displayName);
                    }
                }

                remainingDisplayNames.Sort(StringComparer.OrdinalIgnoreCase);
                if (remainingDisplayNames.Count <= 0) return string.Empty;

                for (int i = 0; i < remainingDisplayNames.Count; i++)
                {
                    remainingDisplayNames[i] = "- " + remainingDisplayNames[i];
                }

                return string.Join(Environment.NewLine, remainingDisplayNames.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the pulse strength slider and clamps it to 0.10–1.00. Example: 0.05 becomes 0.10
        /// and 1.3 becomes 1.00. A missing slider, a NaN or infinite value, or an exception all
        /// give 0.5.
        /// </summary>
        private double GetPulseStrength()
        {
            try
            {
                if (PulseStrengthSlider == null) return 0.5;

                double value = PulseStrengthSlider.Value;
                if (double.IsNaN(value) || double.IsInfinity(value)) return 0.5;
                if (value < 0.10) return 0.10;
                if (value > 1.00) return 1.00;
                return value;
            }
            catch
            {
                return 0.5;
            }
        }

        /// <summary>
        /// Applies the same clamp and converts to a whole percent. Example: 0.456 becomes 45.6,
        /// which rounds to "46% strength". `Math.Round` defaults to round-half-to-even, so 0.125
        /// shows as 12%.
        /// </summary>
        private static string FormatPulseStrength(double strength)
        {
            if (double.IsNaN(strength) || double.IsInfinity(strength)) strength = 0.5;
            if (strength < 0.10) strength = 0.10;
            if (strength > 1.00) strength = 1.00;
            return (Math.Round(strength * 100.0)).ToString("0") + "% strength";
        }

        /// <summary>
        /// Fires on whichever device is selected in the combo; a missing combo or a non-device item
        /// passes null, which the callee reports as no device selected.
        /// </summary>
        private bool FireAudioProofPulse(string label, AudioPulseTarget target)
        {
            return FireAudioProofPulseOnDevice(label, target, AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null);
        }

        /// <summary>
        /// Starts one proof pulse and returns true once it has been handed to the backend, not once
        /// it has played. The result is reported later through the continuations below. Returns
        /// false, with a status message, when no device is selected, no backend matches, or setup
        /// throws.
        /// </summary>
        private bool FireAudioProofPulseOnDevice(string label, AudioPulseTarget target, AudioPulseDevice device)
        {
            try
            {
                if (target == null) target = AudioPulseTarget.All;
                if (device == null)
                {
                    AudioStatusText.Text = "No output device selected.";
                    return false;
                }

                int detectedChannels = device.Channels;
                int overrideChannels = GetChannelOverrideForDevice(device);
                AudioPulseDevice playbackDevice = BuildPlaybackDeviceWithEffectiveChannels(device);
                // A channel-override larger than the detected count changes the route. First a
                // WASAPI route opened with the override count is preferred. Failing that, a legacy
                // fallback route uses the effective-channel device only when the target channel
                // lies beyond the detected channels. Example: 2 detected, 8 override, no WASAPI
                // route: channel 5 uses the effective device, channel 2 uses the raw device.
                if (overrideChannels > detectedChannels)
                {
                    AudioPulseDevice expandedRoute = FindWasapiRouteForOverride(device, overrideChannels);
                    if (expandedRoute != null)
                    {
                        playbackDevice = expandedRoute;
                    }
                    else if (IsLegacyFallbackRoute(device))
                    {
                        playbackDevice = target.ChannelNumber > detectedChannels ? BuildPlaybackDeviceWithEffectiveChannels(device) : device;
                    }
                }

                if (playbackDevice == null) playbackDevice = device;

                IAudioPulseBackend backend = _audioBackends.FindBackend(playbackDevice.BackendId);
                if (backend == null)
                {
                    AudioStatusText.Text = "No audio backend for " + playbackDevice.BackendDisplayName + ".";
                    return false;
                }

                double strength = GetPulseStrength();
                string overrideNote = overrideChannels > detectedChannels ? " / using " + overrideChannels.ToString(CultureInfo.InvariantCulture) + "ch override" : string.Empty;
                // These `_lastPulse*` fields record the route actually used, for diagnostic
                // display elsewhere. The selected channel count is floored at 1.
                _lastPulseBackend = playbackDevice.BackendDisplayName + " [" + playbackDevice.BackendId + "]";
                _lastPulseDeviceName = playbackDevice.Name ?? string.Empty;
                _lastPulseTarget = target.DisplayName ?? string.Empty;
                _lastPulseDetectedChannels = detectedChannels;
                _lastPulseSelectedChannels = Math.Max(1, playbackDevice.Channels);
                _lastPulseResult = "started";
                AudioStatusText.Text = "Currently pulsing on " + playbackDevice.Name + ", " + target.DisplayName + " (" + FormatPulseStrength(strength) + overrideNote + ").";
                BeginPulseVisual(label, target, playbackDevice);
                // The strength passed here is the clamped slider value, so the backend receives a
                // value between 0.10 and 1.00.
                Task pulseTask = backend.PlayRouteProofPulseAsync(playbackDevice, strength, target);
                if (pulseTask != null)
                {
                    // Two continuations are attached, and at most one runs: the faulted one or the
                    // completed one. A cancelled task runs neither, leaving `_lastPulseResult` at
                    // "started".
                    pulseTask.ContinueWith(failedTask =>
                    {
                        try
                        {
                            // The innermost exception supplies the message shown to the user;
                            // "unknown pulse error" covers a faulted task with no exception.
                            string message = failedTask.Exception != null && failedTask.Exception.GetBaseException() != null ? failedTask.Exception.GetBaseException().Message : "unknown pulse error";
                            // The continuation may run off the UI thread, so the WPF controls and
                            // result field are only touched inside a dispatcher call.
                            Dispatcher.BeginInvoke((Action)(() =>
                                                                {
                                                                    if (AudioStatusText != null) _lastPulseResult = "failed: " + message;
                                                                    AudioStatusText.Text = "Audio pulse failed: " + message;
                                                                }));
                        }
                        catch
                        {
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                    pulseTask.ContinueWith(_ =>
                    {
                        try
                        {
                            Dispatcher.BeginInvoke((Action)(() =>
                                                                {
                                                                    _lastPulseResult = "completed without reported backend error";
                                                                }));
                        }
                        catch
                        {
                        }
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
                return true;
            }
            catch (Exception ex)
            {
                _lastPulseResult = "failed before start: " + ex.Message;
                AudioStatusText.Text = "Audio pulse failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Remembers which zone the user clicked for the last pulse, which target was pulsing (null
        /// becomes All), and the selected device name. The UI is then refreshed so Confirm becomes
        /// available.
        /// </summary>
        private void CaptureMappingProofCandidate(RigSetupZoneDescriptor descriptor, AudioPulseTarget target)
        {
            try
            {
                _lastProofDescriptor = descriptor;
                _lastProofTarget = target ?? AudioPulseTarget.All;
                var selectedDevice = AudioDeviceCombo.SelectedItem as AudioPulseDevice;
                _lastProofDeviceName = selectedDevice != null ? selectedDevice.Name : string.Empty;
                RefreshMappingProofUi();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the remembered candidate into a summary line and stores it as the draft mapping
        /// for that zone id. With no candidate it only refreshes the UI.
        /// </summary>
        private void ConfirmCurrentMappingProof()
        {
            try
            {
                if (_lastProofDescriptor == null)
                {
                    RefreshMappingProofUi();
                    return;
                }

                _lastConfirmedMapping = BuildMappingSummary(_lastProofDescriptor, _lastProofTarget, _lastProofDeviceName);
                AddOrUpdateDraftMapping(_lastProofDescriptor.ZoneId, _lastConfirmedMapping);
                MappingStatusText.Text = "Confirmed: " + _lastConfirmedMapping + ". Profile/channel writing is intentionally not active in this MVP pass.";
                MappingClearButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Mapping capture failed: " + ex.Message;
            }
        }


        /// <summary>
        /// During guided mapping, Repeat re-pulses the current channel. If a same-channel decision
        /// is pending, it uses the verification prompt; otherwise it uses the normal guided pulse.
        /// Outside guided mapping, it pulses every channel of the selected device.
        /// </summary>
        private void RepeatCurrentMappingProof()
        {
            try
            {
                if (_guidedMappingActive)
                {
                    if (_guidedAwaitingSameChannelDecision)
                    {
                        RepeatCurrentChannelForVerification();
                    }
                    else
                    {
                        PulseCurrentGuidedTarget();
                    }
                    return;
                }

                AudioPulseTarget deviceTarget = AudioPulseTarget.All;
                if (FireAudioProofPulse("device all-channel test", deviceTarget))
                {
                    MappingStatusText.Text = "Pulsed selected output device: all channels.";
                }
                RefreshMappingProofUi();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Repeat failed: " + ex.Message;
            }
        }


        /// <summary>
        /// Resets all guided and draft mapping state, including the flags that drive the completion
        /// overlay, and marks the completed mapping as cleared. State is cleared before the log UI,
        /// buttons and saved state are refreshed, so the persisted state reflects the empty
        /// mapping.
        /// </summary>
        private void ClearCurrentMappingProof()
        {
            _guidedMappingActive = false;
            _guidedAwaitingSameChannelDecision = false;
            SetGuidedDecisionOverlayVisible(false);
            _guidedTargetIndex = -1;
            _guidedTargets.Clear();
            _guidedChannelToZone.Clear();
            _guidedMappedZoneIds.Clear();
            _lastProofDescriptor = null;
            _lastProofTarget = AudioPulseTarget.All;
            _lastProofDeviceName = string.Empty;
            _lastConfirmedMapping = string.Empty;
            _draftMappingLinesByZoneId.Clear();
            _draftMappingZoneOrder.Clear();
            _loadedCompletedMappingCsv = false;
            _mappingChangedSinceLastCompletedSave = false;
            _mappingCompleteOverlayFreshCompletion = false;
            _completedMappingCleared = true;
            ClearSimHubProfileRoutingState();
            DeleteLegacyMappingDraftFile();
            UpdateMappingLogUi();
            RefreshMappingProofUi();
            SaveSetupAssistantState();
        }

        /// <summary>
        /// Stops any guided run and writes the completed mapping CSV. Only a non-blank saved path
        /// updates the path and the saved/changed/fresh flags. On a failed save those flags are
        /// untouched, so the overlay keeps offering Finish. Setup state is persisted either way.
        /// </summary>
        private void FinishCurrentMappingDraft()
        {
            try
            {
                StopGuidedMapping(true);
                string savedPath = SaveCompletedMappingCsv();
                if (!string.IsNullOrWhiteSpace(savedPath))
                {
                    _latestCompletedMappingCsvPath = savedPath;
                    _loadedCompletedMappingCsv = true;
                    RefreshPulseVisualIdlePanel();
                    _mappingChangedSinceLastCompletedSave = false;
                    _mappingCompleteOverlayFreshCompletion = true;
                    _completedMappingCleared = false;
                }
                SaveSetupAssistantState();

                int installedCount = _installedZoneIds.Count;
                int mappedCount = CountMappedInstalledZones();
                MappingPromptText.Text = string.IsNullOrWhiteSpace(savedPath) ? "The mapping CSV could not be saved. Try Finish again." : "Mapping saved as " + Path.GetFileName(savedPath) + ". Use SimHub Helper to inspect the map and finish Sound Output setup.";
                ClearActivePulseStatusText();
                // Example: 0 installed and 0 mapped passes the first comparison but not
                // `installedCount > 0`, so the text reads "Saved: 0 of 0 selected shaker(s)
                // mapped."
                MappingStatusText.Text = mappedCount >= installedCount && installedCount > 0 ? "Finished: all selected shakers have saved mappings." : "Saved: " + mappedCount + " of " + installedCount + " selected shaker(s) mapped. You can select another output device and continue later.";
                if (FinishMappingButton != null) FinishMappingButton.IsEnabled = mappedCount > 0;
                if (MappingRepeatButton != null) MappingRepeatButton.IsEnabled = AudioDeviceCombo != null && AudioDeviceCombo.SelectedItem is AudioPulseDevice;
                if (MappingClearButton != null) MappingClearButton.IsEnabled = mappedCount > 0;
                UpdateStartGuidedMappingButtonState();
                RefreshMappingCompleteOverlayState();
            }
            catch (Exception ex)
            {
                MappingStatusText.Text = "Finish/save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Shows the status of a previously saved mapping. It does nothing in layout selection mode
        /// or when there is neither a loaded CSV nor any mapping log line. Clearing the
        /// fresh-completion flag keeps the completion overlay from appearing just because a saved
        /// map was loaded.
        /// </summary>
        private void ApplyLoadedCompletedMappingInfo()
        {
            try
            {
                if (_layoutSelectionMode) return;
                bool hasMappingContext = _loadedCompletedMappingCsv || BuildMappingLogLines().Count > 0;
                if (!hasMappingContext) return;

                _mappingCompleteOverlayFreshCompletion = false;
                SetMappingCompleteOverlayVisible(false);
                if (SetupMappingPanel != null) SetupMappingPanel.SetGuidedOptionsExpanded(true);

                // Prefers the path remembered from this session's save and otherwise asks for the
                // latest completed CSV; with neither it shows the generic "saved mapping" name.
                string savedPath = !string.IsNullOrWhiteSpace(_latestCompletedMappingCsvPath) ? _latestCompletedMappingCsvPath : GetLatestCompletedMappingCsvPath();
                string savedName = string.IsNullOrWhiteSpace(savedPath) ? "saved mapping" : Path.GetFileName(savedPath);
                int installedCount = _installedZoneIds.Count;
                int mappedCount = CountMappedInstalledZones();

                MappingPromptText.Text = "Loaded mapping: " + savedName + ". Use SimHub Helper to inspect the map and finish Sound Output setup.";
                MappingStatusText.Text = mappedCount >= installedCount && installedCount > 0 ? "Finished: all selected shakers have saved mappings." : "Loaded: " + mappedCount + " of " + installedCount + " selected shaker(s) mapped.";
                ClearActivePulseStatusText();
                if (FinishMappingButton != null) FinishMappingButton.IsEnabled = mappedCount > 0;
                if (MappingRepeatButton != null) MappingRepeatButton.IsEnabled = AudioDeviceCombo != null && AudioDeviceCombo.SelectedItem is AudioPulseDevice;
                if (MappingClearButton != null) MappingClearButton.IsEnabled = mappedCount > 0;
                UpdateStartGuidedMappingButtonState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the mapping buttons and texts, and returns early if any of the three core
        /// buttons is missing. A guided run forces Confirm off and Repeat and Clear on. Otherwise,
        /// Repeat is enabled by a candidate or a selected device, and Clear by a candidate, a
        /// confirmed line, or any mapped zone. Without a candidate, a loaded mapping with log lines
        /// defers to `ApplyLoadedCompletedMappingInfo`, which does not call back here.
        /// </summary>
        private void RefreshMappingProofUi()
        {
            try
            {
                if (MappingConfirmButton == null || MappingRepeatButton == null || MappingClearButton == null) return;

                if (_guidedMappingActive)
                {
                    MappingConfirmButton.IsEnabled = false;
                    MappingRepeatButton.IsEnabled = true;
                    MappingClearButton.IsEnabled = true;
                    MappingStatusText.Text = BuildGuidedProgressText();
                    return;
                }

                bool hasCandidate = _lastProofDescriptor != null;
                bool hasDevice = AudioDeviceCombo != null && AudioDeviceCombo.SelectedItem is AudioPulseDevice;
                MappingConfirmButton.IsEnabled = hasCandidate;
                MappingRepeatButton.IsEnabled = hasCandidate || hasDevice;
                MappingClearButton.IsEnabled = hasCandidate || !string.IsNullOrWhiteSpace(_lastConfirmedMapping) || CountMappedInstalledZones() > 0;
                if (FinishMappingButton != null) FinishMappingButton.IsEnabled = CountMappedInstalledZones() > 0;

                if (!hasCandidate)
                {
                    if (_loadedCompletedMappingCsv && BuildMappingLogLines().Count > 0)
                    {
                        ApplyLoadedCompletedMappingInfo();
                    }
                    else
                    {
                        MappingPromptText.Text = "Start mapping, then click the shaker you felt the pulses on. Use All to test every channel on the selected output device.";
                        MappingStatusText.Text = BuildGuidedProgressText();
                    }
                    return;
                }

                // A group zone passes its child zones to the routing preview; a single zone passes
                // itself as a one-element list.
                string daisyChainPreview = RigSetupPulseOutputManifest.BuildRoutingPreview(_lastProofDescriptor.ZoneId, _lastProofDescriptor.IsGroup ? _lastProofDescriptor.Children : new[] { _lastProofDescriptor.ZoneId }, _lastProofDescriptor.IsGroup);
                MappingPromptText.Text = "Testing " + _lastProofDescriptor.DisplayName + " on " + (_lastProofTarget != null ? _lastProofTarget.DisplayName : "all channels") + ". Use Pulse if needed, or Restart the map.";
                MappingStatusText.Text = BuildMappingSummary(_lastProofDescriptor, _lastProofTarget, _lastProofDeviceName) + (string.IsNullOrWhiteSpace(daisyChainPreview) ? string.Empty : " | " + daisyChainPreview);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the audio status only when it still holds the "Currently pulsing on" text written
        /// when a pulse starts, so error messages stay visible.
        /// </summary>
        private void ClearActivePulseStatusText()
        {
            try
            {
                if (AudioStatusText == null) return;
                string text = AudioStatusText.Text ?? string.Empty;
                if (text.Trim().StartsWith("Currently pulsing on ", StringComparison.OrdinalIgnoreCase))
                    AudioStatusText.Text = string.Empty;
            }
            catch
            {
            }
        }



        /// <summary>
        /// Returns the trimmed name of the selected device, or an empty string when nothing is
        /// selected or the name is null.
        /// </summary>
        private string GetSelectedOutputDeviceName()
        {
            try
            {
                AudioPulseDevice selectedDevice = AudioDeviceCombo != null ? AudioDeviceCombo.SelectedItem as AudioPulseDevice : null;
                return selectedDevice != null ? (selectedDevice.Name ?? string.Empty).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks for a mapping log line that starts with the trimmed device name followed by " &gt;
        /// ", ignoring case. Example: "Speakers" matches "Speakers &gt; ..." but not "Speakers 2
        /// &gt; ...". An empty name returns false.
        /// </summary>
        private bool SelectedDeviceHasAnyDraftMappings(string deviceName)
        {
            try
            {
                string normalizedDevice = (deviceName ?? string.Empty).Trim();
                if (normalizedDevice.Length == 0) return false;

                List<string> lines = BuildMappingLogLines();
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i] ?? string.Empty;
                    if (line.Trim().StartsWith(normalizedDevice + " > ", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// Removes every draft whose line starts with the device name followed by " &gt; ". Keys
        /// are collected first because a `Dictionary` cannot be modified while it is enumerated.
        /// The zone order list is trimmed to match, and the log UI is refreshed only if something
        /// was removed.
        /// </summary>
        private void RemoveDraftMappingsForDevice(string deviceName)
        {
            try
            {
                string normalizedDevice = (deviceName ?? string.Empty).Trim();
                if (normalizedDevice.Length == 0) return;

                List<string> zoneIdsToRemove = new List<string>();
                foreach (KeyValuePair<string, string> kvp in _draftMappingLinesByZoneId)
                {
                    string line = kvp.Value ?? string.Empty;
                    if (line.Trim().StartsWith(normalizedDevice + " > ", StringComparison.OrdinalIgnoreCase))
                        zoneIdsToRemove.Add(kvp.Key);
                }

                foreach (string zoneId in zoneIdsToRemove)
                {
                    _draftMappingLinesByZoneId.Remove(zoneId);
                    _draftMappingZoneOrder.Remove(zoneId);
                }

                if (zoneIdsToRemove.Count > 0)
                {
                    UpdateMappingLogUi();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Walks up the visual tree from `source`; reaching `ancestor`, including `source` itself,
        /// gives true. `VisualTreeHelper.GetParent` throws for elements that are not visuals, such
        /// as text runs, and the catch turns that into false.
        /// </summary>
        private bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
        {
            try
            {
                if (source == null || ancestor == null) return false;

                DependencyObject current = source;
                while (current != null)
                {
                    if (object.ReferenceEquals(current, ancestor)) return true;
                    current = VisualTreeHelper.GetParent(current);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True if any mapping log line, saved mapping CSV, remembered SimHub profile path, stored
        /// profile analysis, or pending analysis restore exists.
        /// </summary>
        private bool HasMappingOrProfileContext()
        {
            try
            {
                if (BuildMappingLogLines().Count > 0) return true;
                if (!string.IsNullOrWhiteSpace(GetLatestCompletedMappingCsvPath())) return true;
                if (!string.IsNullOrWhiteSpace(_latestSimHubProfilePath)) return true;
                if (_simHubProfileAnalysisResultsByPath.Count > 0) return true;
                if (_pendingRestoreSimHubProfileAnalysisPaths.Count > 0) return true;
            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// Gold uses fixed local brushes and a semibold weight. The normal look is restored with
        /// resource references, so the button follows the theme brushes again instead of keeping
        /// copied values.
        /// </summary>
        private void SetButtonGold(Button button, bool gold)
        {
            try
            {
                if (button == null) return;

                if (gold)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(0x6E, 0x60, 0x3F));
                    button.BorderBrush = new SolidColorBrush(Color.FromRgb(0x94, 0x80, 0x4D));
                    button.Foreground = Brushes.White;
                    button.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    button.SetResourceReference(Control.BackgroundProperty, "SetupAssistantRailControlBackgroundBrush");
                    button.SetResourceReference(Control.BorderBrushProperty, "SetupAssistantRailBorderBrush");
                    button.SetResourceReference(Control.ForegroundProperty, "SetupAssistantRailTextBrush");
                    button.FontWeight = FontWeights.Normal;
                }
            }
            catch
            {
            }
        }
    }
}
