/*
 * Handles rig-zone interactions in the settings control. It builds hover hints and short status
 * text from Setup Assistant routes, and stages right-click test pulses through the adapter and
 * bridge before queuing them on Plugin. It also launches the Setup Assistant helper with pulse or
 * anthem arguments, and TryLaunchSetupAssistantMappedAudioPulse records a hint and timestamp that
 * BuildRigTestPulseQueuedText reuses for four seconds. Zone clicks first pass through a timed
 * multi-click tracker that can consume them. The D6 selection panel binds a selected handle to one
 * or two setting groups, positions itself from tag keywords, commits typed values and rebuilds its
 * sliders and advanced rows on each refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVLEREN.Core;
using EVLEREN.Core.Setup;
using EVLEREN.UI;

namespace EVLEREN
{
    /// <summary>
    /// EVLERENSettingsControl.xaml の相互作用ロジック
    /// </summary>
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Builds the multi-line hover hint for a rig zone. The hint always starts with the zone's
        /// name. When a Setup Assistant route resolves with a shaker name, the hint adds the shaker
        /// and the effects routed to that channel; otherwise it adds advice to run Setup Assistant.
        /// A null args or descriptor, or any exception, gives an empty string.
        /// </summary>
        private string BuildPluginRigZoneHoverHint(RigZoneInteractionEventArgs args)
        {
            try
            {
                RigSetupZoneDescriptor descriptor = args == null ? null : args.Descriptor;
                if (descriptor == null)
                {
                    return string.Empty;
                }

                // A blank display name falls back to the normalized zone id, and if that is blank
                // too, to the raw id or the empty string, so the first line is never null.
                string displayName = string.IsNullOrWhiteSpace(descriptor.DisplayName)
                    ? RigSetupMappingCsv.NormalizeZoneId(descriptor.ZoneId)
                    : descriptor.DisplayName.Trim();
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = descriptor.ZoneId ?? string.Empty;
                }

                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                lines.Add(displayName);

                string shakerName;
                string routeKey;
                int channelIndex;
                string family;
                // The lookup must succeed and also yield a non-blank shaker name. A route with a
                // blank shaker name takes the "No Setup Assistant route loaded" branch instead.
                if (TryGetSetupAssistantMappingRouteDetailsForPluginOverview(
                        descriptor.ZoneId,
                        out shakerName,
                        out routeKey,
                        out channelIndex,
                        out family) && !string.IsNullOrWhiteSpace(shakerName))
                {
                    lines.Add(shakerName);
                    lines.Add(string.Empty);
                    string effectRouteLabel;
                    System.Collections.Generic.List<string> activeEffects =
                        TryGetActiveSimHubRoutedEffectsForPluginOverview(routeKey, channelIndex, descriptor.ZoneId, family, out effectRouteLabel);

                    // A non-blank label means the routing state was read even if it lists no
                    // effects. The generated-profile fallback runs only when the list is empty and
                    // no label came back. Example: 0 effects with label "SimHub saved settings"
                    // skips the fallback, and the hint then says no effects are routed in that
                    // source.
                    bool activeOutputStateReadable = !string.IsNullOrWhiteSpace(effectRouteLabel);
                    if (activeEffects.Count <= 0 && !activeOutputStateReadable)
                    {
                        activeEffects = TryGetSetupAssistantGeneratedProfileEffectsForPluginOverview(routeKey, channelIndex, descriptor.ZoneId, family);
                        // The fallback label is set only when the generated profile yields
                        // effects. An empty fallback leaves the label blank, so the header has no
                        // source in parentheses.
                        effectRouteLabel = activeEffects.Count > 0 ? "Generated/analyzed profile" : string.Empty;
                    }

                    if (activeEffects.Count > 0)
                    {
                        lines.Add(string.IsNullOrWhiteSpace(effectRouteLabel) ? "Effects routed here:" : "Effects routed here (" + effectRouteLabel + "):");
                        foreach (string effect in activeEffects)
                        {
                            lines.Add("- " + effect);
                        }
                    }
                    else
                    {
                        lines.Add(string.IsNullOrWhiteSpace(effectRouteLabel) ? "Effects routed here:" : "Effects routed here (" + effectRouteLabel + "):");
                        // These five source labels mean routing was read and this channel simply
                        // has nothing. Any other label, including a blank one, gets the generic
                        // no-routing text and the Setup Assistant advice.
                        if (string.Equals(effectRouteLabel, "SimHub active settings", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effectRouteLabel, "SimHub saved settings", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effectRouteLabel, "SimHub live settings", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effectRouteLabel, "SimHub UI/live settings", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effectRouteLabel, "recent SimHub sound-output export", StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add("No effects are currently routed to this mapped channel in " + effectRouteLabel + ".");
                        }
                        else
                        {
                            lines.Add("No active SimHub routing was detected for this mapped channel.");
                            lines.Add("Open Setup Assistant and SimHub Helper to generate or analyze a sound-output profile.");
                        }
                    }

                    lines.Add(string.Empty);
                    lines.Add("Right-click to test this mapped shaker.");
                }
                else
                {
                    lines.Add(string.Empty);
                    lines.Add("No Setup Assistant route loaded.");
                    lines.Add("Open Setup Assistant to map physical shakers and generate SimHub Sound Output profiles.");
                }

                // Blank list entries become the empty separator lines once joined with
                // Environment.NewLine.
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch { }
            return string.Empty;
        }


        /// <summary>
        /// Returns the short status text for a right-clicked zone. A recent mapped audio pulse on
        /// the same normalized zone, under 4 seconds old and with a non-blank hint, is shown in
        /// place of the plain route text. Example: a pulse launched at t and queried at t+1.5 s
        /// gives "Pulsing : label", while a query at t+4.2 s gives "Route : label". bridgeResult is
        /// used only by the exception fallback.
        /// </summary>
        private string BuildRigTestPulseQueuedText(RigSetupZoneDescriptor descriptor, RigTestPulseBridgeResult bridgeResult)
        {
            try
            {
                if (descriptor == null)
                {
                    return "Right-click : test";
                }

                string zoneId = RigSetupMappingCsv.NormalizeZoneId(descriptor.ZoneId);
                string routeLabel;
                if (TryGetSetupAssistantMappingRouteForPluginOverview(descriptor.ZoneId, out routeLabel)
                    && !string.IsNullOrWhiteSpace(routeLabel))
                {
                    if (!string.IsNullOrWhiteSpace(zoneId)
                        && string.Equals(zoneId, RigSetupMappingCsv.NormalizeZoneId(_lastPluginMappedAudioPulseZoneId), StringComparison.OrdinalIgnoreCase)
                        && DateTime.UtcNow.Subtract(_lastPluginMappedAudioPulseUtc).TotalSeconds < 4.0
                        && !string.IsNullOrWhiteSpace(_lastPluginMappedAudioPulseHint))
                    {
                        return _lastPluginMappedAudioPulseHint;
                    }

                    return "Route : " + routeLabel;
                }

                return "No route : run Setup Assistant";
            }
            catch
            {
                // On any exception the adapter builds the text from the descriptor and bridge
                // result instead.
                return EvlerenPluginVisibleSurfaceConsumptionAdapter.BuildVisibleTestPulseQueuedText(descriptor, bridgeResult);
            }
        }

        /// <summary>
        /// The adapter hands the zone id, route key and family to the three setters, which store
        /// them in the _lastRigSetupZone fields; its detail message is discarded.
        /// </summary>
        private void CaptureLastRigSetupZoneTarget(RigSetupZoneDescriptor descriptor)
        {
            string ignoredDetail;
            EvlerenPluginVisibleSurfaceConsumptionAdapter.TryCaptureVisibleSetupZoneTarget(
                descriptor,
                value => _lastRigSetupZoneId = value,
                value => _lastRigSetupZoneRouteKey = value,
                value => _lastRigSetupZoneFamily = value,
                out ignoredDetail);
        }

        /// <summary>
        /// Stages a test pulse through the adapter and _rigTestPulseBridge, with "PluginUI" as the
        /// requester. The callbacks store the request and its preview, store the request id and
        /// bridge status, clear state through ClearRigTestPulseRequest, and finally queue the pulse
        /// on Plugin. Any exception clears the stored request state and returns a rejected result
        /// carrying the exception message.
        /// </summary>
        private RigTestPulseBridgeResult StageRigTestPulseRequest(RigSetupZoneDescriptor descriptor, string origin)
        {
            try
            {
                string ignoredDetail;
                return EvlerenPluginVisibleSurfaceConsumptionAdapter.StageVisibleTestPulseRequest(
                    descriptor,
                    origin,
                    "PluginUI",
                    _rigTestPulseBridge,
                    request =>
                    {
                        string ignoredPreviewDetail;
                        EvlerenPluginVisibleSurfaceConsumptionAdapter.TryStoreVisibleTestPulseRequestPreviewState(
                            request,
                            value => _lastRigTestPulseRequest = value,
                            value => _lastRigTestPulseRequestPreview = value,
                            out ignoredPreviewDetail);
                    },
                    result =>
                    {
                        string ignoredStatusDetail;
                        EvlerenPluginVisibleSurfaceConsumptionAdapter.TryStoreVisibleTestPulseBridgeStatusState(
                            result,
                            value => _lastRigTestPulseRequestId = value,
                            value => _lastRigTestPulseBridgeStatus = value,
                            out ignoredStatusDetail);
                    },
                    ClearRigTestPulseRequest,
                    (request, acceptedRequestId) =>
                    {
                        // Without a plugin or a request nothing is queued, and the empty string
                        // becomes the message.
                        if (Plugin == null || request == null)
                        {
                            return string.Empty;
                        }

                        // The click first goes to the gesture tracker. If the tracker consumes it,
                        // no pulse is queued and this fixed message is returned. Passing null
                        // event args means there is no event to mark handled.
                        if (TrackBelgianAnthemEasterEggForZone(request.ZoneId, null))
                        {
                            return "Hidden sequence gesture";
                        }

                        string message = Plugin.QueueRigTestPulseFromUi(
                            acceptedRequestId,
                            request.ZoneId,
                            request.DisplayName,
                            request.Family,
                            request.RouteKey,
                            request.IsGroup,
                            request.TargetZoneIds,
                            request.Origin,
                            request.Requester);

                        // The mapped audio pulse is launched after the plugin queue, and its
                        // non-blank status is appended after " | ". It records its hint in fields
                        // that BuildRigTestPulseQueuedText reads back for 4 seconds.
                        string mappedAudioPulseMessage = TryLaunchSetupAssistantMappedAudioPulse(request.ZoneId);
                        if (!string.IsNullOrWhiteSpace(mappedAudioPulseMessage))
                        {
                            return message + " | " + mappedAudioPulseMessage;
                        }

                        return message;
                    },
                    out ignoredDetail);
            }
            catch (Exception ex)
            {
                ClearRigTestPulseRequest();
                return RigTestPulseBridgeResult.RejectedResult(ex.Message);
            }
        }


        /// <summary>
        /// Takes the zone id from the descriptor when it has one, otherwise from the event args'
        /// own ZoneId, normalizing either. Any exception means the click is not consumed.
        /// </summary>
        private bool TrackBelgianAnthemEasterEgg(RigZoneInteractionEventArgs e)
        {
            try
            {
                RigSetupZoneDescriptor descriptor = e == null ? null : e.Descriptor;
                string zoneId = descriptor != null && !string.IsNullOrWhiteSpace(descriptor.ZoneId)
                    ? RigSetupMappingCsv.NormalizeZoneId(descriptor.ZoneId)
                    : (e == null ? string.Empty : RigSetupMappingCsv.NormalizeZoneId(e.ZoneId));

                return TrackBelgianAnthemEasterEggForZone(zoneId, e);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tracks a multi-click gesture on one zone using shared fields and returns true when the
        /// click is consumed. A first click arms the zone. A click on the same zone within 650 ms
        /// sets the count to 1 and starts the sequence. Each later click on that zone within 5
        /// seconds of the start adds one. Reaching 7 launches the anthem pulse, so eight clicks are
        /// needed in all. A different zone or a timeout re-arms from the current click.
        /// </summary>
        private bool TrackBelgianAnthemEasterEggForZone(string zoneId, RigZoneInteractionEventArgs e)
        {
            try
            {
                // Hover panels are hidden on every call before any check, so even clicks that are
                // not consumed close the hint popups.
                HideAllSharedRigHoverInfoPanels();

                zoneId = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                if (string.IsNullOrWhiteSpace(zoneId))
                {
                    return false;
                }

                DateTime now = DateTime.UtcNow;
                // For 2 seconds after a completed sequence every click is consumed, so trailing
                // clicks do not fire normal test pulses.
                if (now.Subtract(_anthemLastTriggeredUtc).TotalSeconds < 2.0)
                {
                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                // A repeat on the same zone within 120 ms of the last counted click is treated as
                // the same click: it is consumed but not counted, and the counted time does not
                // move. Example: clicks at 0 ms and 90 ms swallow the second, and a third click at
                // 200 ms is measured against 0 ms and counts.
                if (string.Equals(zoneId, _anthemLastCountedZoneId, StringComparison.OrdinalIgnoreCase)
                    && now.Subtract(_anthemLastCountedUtc).TotalMilliseconds <= 120.0)
                {
                    if (_anthemClickCount >= 1)
                    {
                        ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                    }
                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                _anthemLastCountedZoneId = zoneId;
                _anthemLastCountedUtc = now;

                // With no sequence running, the click either promotes the armed zone to count 1 or
                // arms this zone. Example: arming at 0 ms and clicking the same zone at 400 ms
                // gives count 1, while clicking at 700 ms re-arms and returns false.
                if (_anthemClickCount <= 0)
                {
                    if (string.Equals(zoneId, _anthemArmZoneId, StringComparison.OrdinalIgnoreCase)
                        && now.Subtract(_anthemArmUtc).TotalMilliseconds <= 650.0)
                    {
                        _anthemClickZoneId = zoneId;
                        _anthemClickCount = 1;
                        _anthemClickUtc = now;
                        _anthemSequenceStartUtc = now;
                        ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                        MarkBelgianAnthemGestureHandled(e);
                        return true;
                    }

                    _anthemArmZoneId = zoneId;
                    _anthemArmUtc = now;
                    _anthemClickZoneId = string.Empty;
                    _anthemClickCount = 0;
                    _anthemClickUtc = DateTime.MinValue;
                    _anthemSequenceStartUtc = DateTime.MinValue;
                    // Arming returns false, so the first click still works as a normal click.
                    return false;
                }

                // Switching zones, or passing 5 seconds since count 1, abandons the sequence. This
                // click becomes the new arm and is not consumed.
                if (!string.Equals(zoneId, _anthemClickZoneId, StringComparison.OrdinalIgnoreCase)
                    || now.Subtract(_anthemSequenceStartUtc).TotalSeconds > 5.0)
                {
                    _anthemArmZoneId = zoneId;
                    _anthemArmUtc = now;
                    _anthemClickZoneId = string.Empty;
                    _anthemClickCount = 0;
                    _anthemClickUtc = DateTime.MinValue;
                    _anthemSequenceStartUtc = DateTime.MinValue;
                    return false;
                }

                _anthemClickCount++;
                _anthemClickUtc = now;

                // Counts 2 through 6 only show progress. The seventh count falls through to
                // trigger the launch.
                if (_anthemClickCount < 7)
                {
                    ShowBelgianAnthemGestureProgress(zoneId, _anthemClickCount);
                    MarkBelgianAnthemGestureHandled(e);
                    return true;
                }

                // State is reset and the trigger time stamped before launching, so the 2-second
                // cooldown runs from now. The launch's returned message is not used here.
                _anthemClickCount = 0;
                _anthemArmZoneId = string.Empty;
                _anthemClickZoneId = string.Empty;
                _anthemSequenceStartUtc = DateTime.MinValue;
                _anthemLastTriggeredUtc = now;
                MarkBelgianAnthemGestureHandled(e);
                TryLaunchSetupAssistantMappedAnthemPulse(zoneId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Consumed gestures also blank the event's hint text, so no hover text appears for them.
        /// </summary>
        private void MarkBelgianAnthemGestureHandled(RigZoneInteractionEventArgs e)
        {
            try
            {
                HideAllSharedRigHoverInfoPanels();
                if (e != null)
                {
                    e.Handled = true;
                    e.HintText = string.Empty;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each hide runs in its own try block, so a failure in one does not stop the others: the
        /// detail hover, the shared root overview's floating hint and the local shared overview's
        /// floating hint.
        /// </summary>
        private void HideAllSharedRigHoverInfoPanels()
        {
            try { HideRigDetailHoverInfo(); } catch { }
            try
            {
                if (SharedPluginRoot != null
                    && SharedPluginRoot.RigOverviewControl != null)
                {
                    SharedPluginRoot.RigOverviewControl.ClearHostFloatingHintImmediate();
                }
            }
            catch { }
            try
            {
                if (_sharedRigOverview != null)
                {
                    _sharedRigOverview.ClearHostFloatingHintImmediate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the anthem visualization and launches the helper with --anthem-map-zone at
        /// strength 1.00. The visualization starts even without a saved mapping, with a message in
        /// place of the route label. It also starts before the helper path lookup, so a missing
        /// helper still leaves it running. On an exception a launch-failed visualization is tried
        /// with the raw zone id, and the empty string is returned.
        /// </summary>
        private string TryLaunchSetupAssistantMappedAnthemPulse(string zoneId)
        {
            try
            {
                string normalizedZoneId = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                if (string.IsNullOrWhiteSpace(normalizedZoneId))
                {
                    return string.Empty;
                }

                string routeLabel;
                if (!TryGetSetupAssistantMappingRouteForPluginOverview(normalizedZoneId, out routeLabel)
                    || string.IsNullOrWhiteSpace(routeLabel))
                {
                    string missingRouteMessage = "Sequence active ::: no saved mapping for " + normalizedZoneId;
                    BeginAnthemVisualization(normalizedZoneId, missingRouteMessage);
                    return missingRouteMessage;
                }

                BeginAnthemVisualization(normalizedZoneId, routeLabel);

                // The lookup may prompt for the helper. A blank path or a file that does not exist
                // stops the launch.
                string executablePath = FindOrPromptForSetupAssistantExecutablePath();
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    return "Sequence active ::: Setup Assistant helper not found";
                }

                string arguments = "--anthem-map-zone " + QuoteProcessArgument(normalizedZoneId)
                    + " --strength 1.00";

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executablePath;
                startInfo.Arguments = arguments;
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(startInfo);

                return "Anthem pulse : " + routeLabel;
            }
            catch
            {
                try
                {
                    BeginAnthemVisualization(zoneId, "Sequence active ::: launch failed");
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Launches the helper with --pulse-map-zone at strength 0.65 for a mapped zone. The
        /// outcome is recorded in the _lastPluginMappedAudioPulse fields that
        /// BuildRigTestPulseQueuedText reads. The zone id and time are stamped and the hint is
        /// cleared first. Each exit then leaves a fresh hint, which is also returned: no target, no
        /// route, no helper, launched, or an exception message.
        /// </summary>
        private string TryLaunchSetupAssistantMappedAudioPulse(string zoneId)
        {
            try
            {
                _lastPluginMappedAudioPulseZoneId = RigSetupMappingCsv.NormalizeZoneId(zoneId);
                _lastPluginMappedAudioPulseHint = string.Empty;
                _lastPluginMappedAudioPulseUtc = DateTime.UtcNow;

                if (string.IsNullOrWhiteSpace(_lastPluginMappedAudioPulseZoneId))
                {
                    _lastPluginMappedAudioPulseHint = "Pulse : no shaker target";
                    return _lastPluginMappedAudioPulseHint;
                }

                string routeLabel;
                if (!TryGetSetupAssistantMappingRouteForPluginOverview(_lastPluginMappedAudioPulseZoneId, out routeLabel)
                    || string.IsNullOrWhiteSpace(routeLabel))
                {
                    _lastPluginMappedAudioPulseHint = "No route : run Setup Assistant";
                    return _lastPluginMappedAudioPulseHint;
                }

                string executablePath = FindOrPromptForSetupAssistantExecutablePath();
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    _lastPluginMappedAudioPulseHint = "Setup Assistant : choose helper app";
                    return _lastPluginMappedAudioPulseHint;
                }

                string arguments = "--pulse-map-zone " + QuoteProcessArgument(_lastPluginMappedAudioPulseZoneId)
                    + " --strength 0.65";

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executablePath;
                startInfo.Arguments = arguments;
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(startInfo);

                _lastPluginMappedAudioPulseHint = "Pulsing : " + routeLabel;
                // Unlike the anthem path, the visualization starts only after Process.Start
                // returns without throwing.
                BeginPulseVisualization(_lastPluginMappedAudioPulseZoneId, routeLabel);
                return _lastPluginMappedAudioPulseHint;
            }
            catch (Exception ex)
            {
                _lastPluginMappedAudioPulseHint = "Pulse failed : " + ex.Message;
                return _lastPluginMappedAudioPulseHint;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes after prefixing each backslash and each quote with a
        /// backslash, and treats null as empty. Example: a\b"c becomes "a\\b\"c".
        /// </summary>
        private static string QuoteProcessArgument(string value)
        {
            string safe = value ?? string.Empty;
            return "\"" + safe.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Resets all four stored test-pulse fields through the adapter's setters. It serves as the
        /// staging cleanup callback and as the cleanup in StageRigTestPulseRequest's catch.
        /// </summary>
        private void ClearRigTestPulseRequest()
        {
            string ignoredDetail;
            EvlerenPluginVisibleSurfaceConsumptionAdapter.TryClearVisibleTestPulseRequestState(
                value => _lastRigTestPulseRequest = value,
                value => _lastRigTestPulseRequestPreview = value,
                value => _lastRigTestPulseRequestId = value,
                value => _lastRigTestPulseBridgeStatus = value,
                out ignoredDetail);
        }

        /// <summary>
        /// Walks up from source with VisualTreeHelper.GetParent until it reaches ancestor by
        /// reference. It returns false for null inputs, on reaching the tree root, or when
        /// GetParent throws, which WPF does for objects that are not visuals.
        /// </summary>
        private static bool IsSourceInsideElement(DependencyObject source, DependencyObject ancestor)
        {
            try
            {
                if (source == null || ancestor == null) return false;

                while (source != null)
                {
                    if (object.ReferenceEquals(source, ancestor)) return true;
                    source = VisualTreeHelper.GetParent(source);
                }
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Hides and empties the selection panel. _rigD6ActiveGroup is not reset, so the primary
        /// value boxes are still filled with formatted stored and current values for the last
        /// group. Only the secondary group and the tag are cleared.
        /// </summary>
        private void ClearD6SelectionPanel()
        {
            try
            {
                if (RigD6SelectionPanel != null) RigD6SelectionPanel.Visibility = Visibility.Collapsed;
                if (RigD6SelectedTitle != null) RigD6SelectedTitle.Text = string.Empty;
                if (RigD6SelectedEffects != null) RigD6SelectedEffects.Text = string.Empty;
                if (RigD6SelectedHint != null) RigD6SelectedHint.Text = string.Empty;
                if (RigD6SelectedOriginalValue != null) RigD6SelectedOriginalValue.Text = FormatD7Value(_rigD6ActiveGroup, GetD7StoredDisplayValue(_rigD6ActiveGroup));
                if (RigD6SelectedValue != null) RigD6SelectedValue.Text = FormatD7Value(_rigD6ActiveGroup, GetD7DisplayValue(_rigD6ActiveGroup));
                if (RigD6SelectedOriginalValue2 != null) RigD6SelectedOriginalValue2.Text = string.Empty;
                if (RigD6SelectedValue2 != null) RigD6SelectedValue2.Text = string.Empty;
                if (RigD6SecondaryValueRow != null) RigD6SecondaryValueRow.Visibility = Visibility.Collapsed;
                ClearD7AdvancedPanel();
                _rigD6ActiveSecondaryGroup = string.Empty;
                _rigD6ActiveTag = string.Empty;
            }
            catch { }
        }

        /// <summary>
        /// Enter commits the primary typed value and marks the key handled; other keys pass
        /// through.
        /// </summary>
        private void RigD6SelectedValue_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    CommitD6SelectedValueText();
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Leaving the box also commits, so a value typed and then tabbed away from is applied.
        /// </summary>
        private void RigD6SelectedValue_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitD6SelectedValueText();
        }

        /// <summary>
        /// Enter commits the second value row, which belongs to the secondary group.
        /// </summary>
        private void RigD6SelectedValue2_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    CommitD6SelectedValueText(true);
                    e.Handled = true;
                }
            }
            catch { }
        }

        private void RigD6SelectedValue2_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitD6SelectedValueText(true);
        }

        private void CommitD6SelectedValueText()
        {
            CommitD6SelectedValueText(false);
        }

        /// <summary>
        /// Parses the typed text for the primary or secondary group, converts it from panel units
        /// to the visual value, stores it, reapplies the visuals and refreshes the panel. A missing
        /// box or a blank target group does nothing. Text that fails to parse only triggers a
        /// refresh, which rewrites the box with the current value and drops the typed text.
        /// </summary>
        private void CommitD6SelectedValueText(bool secondary)
        {
            try
            {
                TextBox box = secondary ? RigD6SelectedValue2 : RigD6SelectedValue;
                string targetGroup = secondary ? _rigD6ActiveSecondaryGroup : _rigD6ActiveGroup;
                if (box == null || string.IsNullOrWhiteSpace(targetGroup))
                {
                    return;
                }

                double panelValue;
                string ignoredParseDetail;
                if (!RigDetailPanelTextCommitAdapter.TryParsePanelText(box.Text, out panelValue, out ignoredParseDetail))
                {
                    // The refresh is driven by the primary group's value; the secondary row reads
                    // its own value inside UpdateD6PrototypePanel.
                    UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
                    return;
                }

                double visualValue = ConvertD7PanelValueToVisual(targetGroup, panelValue);
                SetD6PrototypeValue(targetGroup, visualValue);
                ApplyD6PrototypeVisuals();
                UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
            }
            catch { }
        }

        /// <summary>
        /// Selects a rig detail handle. Unknown tags and the "Overview" effect clear the panel
        /// instead. The groups are set first because the captured stored values, effect text, value
        /// rows and bound labels all read _rigD6ActiveGroup and _rigD6ActiveSecondaryGroup. Stored
        /// values are captured before the refresh, so the original-value fields show the value at
        /// the moment of selection.
        /// </summary>
        private void SelectD6PrototypeHandle(Button button, string tag, string tooltip)
        {
            try
            {
                if (!IsD6PrototypeTag(tag) || string.Equals(GetD6PrototypeEffectKey(tag), "Overview", StringComparison.OrdinalIgnoreCase))
                {
                    ClearD6SelectionPanel();
                    return;
                }

                ConfigureD6ActiveGroupsForTag(tag);
                _rigD6ActiveTag = tag ?? string.Empty;
                CaptureD7StoredDisplayValue(_rigD6ActiveGroup);
                if (!string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup))
                {
                    CaptureD7StoredDisplayValue(_rigD6ActiveSecondaryGroup);
                }
                PositionD6SelectionPanelForTag(tag);
                // SplitD6TitleAndEffects overwrites both out values, so this initial title is not
                // used after it.
                string title = tooltip;
                string effects = string.Empty;
                SplitD6TitleAndEffects(tooltip, out title, out effects);

                if (RigD6SelectionPanel != null)
                {
                    RigD6SelectionPanel.Visibility = Visibility.Visible;
                    SetStPremiumToastLayerPreference(false);
                }
                // Blank split results fall back to "Selected handle" and to the active group's
                // effect text.
                if (RigD6SelectedTitle != null) RigD6SelectedTitle.Text = string.IsNullOrWhiteSpace(title) ? "Selected handle" : title;
                if (RigD6SelectedEffects != null) RigD6SelectedEffects.Text = string.IsNullOrWhiteSpace(effects) ? GetD6PrototypeEffectsForGroup(_rigD6ActiveGroup) : effects;
                if (RigD6SelectedHint != null) RigD6SelectedHint.Text = GetD6PrototypeHint(tag);
                UpdateD6PrototypePanel(GetD6PrototypeValue(_rigD6ActiveGroup), true);
                // The bound-settings line names one group, or both groups separated by " / " when
                // a secondary group is active.
                SetRigSelection(
                    string.IsNullOrWhiteSpace(title) ? "Rig detail handle" : title,
                    "Tune this effect with the handle, slider, or typed value.",
                    string.IsNullOrWhiteSpace(effects) ? GetD6PrototypeEffectsForGroup(_rigD6ActiveGroup) : effects,
                    string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup)
                        ? "Bound setting: " + GetD7BindingLabel(_rigD6ActiveGroup)
                        : "Bound settings: " + GetD7BindingLabel(_rigD6ActiveGroup) + " / " + GetD7BindingLabel(_rigD6ActiveSecondaryGroup));
            }
            catch { }
        }


        /// <summary>
        /// Two combined effect keys bind two settings: EngineDrivetrain maps to Engine plus
        /// Drivetrain, and ClutchGearshift maps to ClutchEngagement plus GearboxShifts. Every other
        /// tag uses its single group and clears the secondary one. The catch repeats that
        /// single-group path.
        /// </summary>
        private void ConfigureD6ActiveGroupsForTag(string tag)
        {
            try
            {
                string effectKey = GetD6PrototypeEffectKey(tag);
                if (string.Equals(effectKey, "EngineDrivetrain", StringComparison.OrdinalIgnoreCase))
                {
                    _rigD6ActiveGroup = "Engine";
                    _rigD6ActiveSecondaryGroup = "Drivetrain";
                    return;
                }

                if (string.Equals(effectKey, "ClutchGearshift", StringComparison.OrdinalIgnoreCase))
                {
                    _rigD6ActiveGroup = "ClutchEngagement";
                    _rigD6ActiveSecondaryGroup = "GearboxShifts";
                    return;
                }

                _rigD6ActiveGroup = GetD6PrototypeGroup(tag);
                _rigD6ActiveSecondaryGroup = string.Empty;
            }
            catch
            {
                _rigD6ActiveGroup = GetD6PrototypeGroup(tag);
                _rigD6ActiveSecondaryGroup = string.Empty;
            }
        }

        /// <summary>
        /// Places the panel on its canvas from keywords in the lowercased tag. Top is 322 for rear
        /// in the full four-corner view and 170 otherwise, 392 for front, 398 for pedal, steering
        /// and shifter tags, and 314 for everything else. Left is 430 for left-only, 370 for
        /// right-only, and 400 otherwise. Example: "RearLeft" outside four-corner view gives left
        /// 430 and top 170. These top rules match GetD6SelectionPanelBaseTop and must change
        /// together.
        /// </summary>
        private void PositionD6SelectionPanelForTag(string tag)
        {
            try
            {
                if (RigD6SelectionPanel == null) return;

                string lower = (tag ?? string.Empty).ToLowerInvariant();
                double left = 400.0;
                double top = 314.0;

                bool isLeft = lower.Contains("left");
                bool isRight = lower.Contains("right");
                bool isRear = lower.Contains("rear");
                bool isFront = lower.Contains("front");
                bool fullFourCorners = IsFullFourCornerDetailView();

                // Rear is checked before front, so a tag containing both uses the rear top.
                if (isRear)
                {
                    top = fullFourCorners ? 322.0 : 170.0;
                }
                else if (isFront)
                {
                    top = 392.0;
                }
                else if (lower.Contains("steering") || lower.Contains("throttle") || lower.Contains("clutch") || lower.Contains("brakepedal") || lower.Contains("shifter") || lower.Contains("handbrake"))
                {
                    top = 398.0;
                }

                // A tag containing both "left" and "right" keeps the centered left of 400.
                if (isLeft && !isRight)
                {
                    left = 430.0;
                }
                else if (isRight && !isLeft)
                {
                    left = 370.0;
                }

                Canvas.SetLeft(RigD6SelectionPanel, left);
                Canvas.SetTop(RigD6SelectionPanel, top);
            }
            catch { }
        }


        /// <summary>
        /// Expanding or collapsing the advanced section re-runs the fit, moving the panel up or
        /// back to its base top.
        /// </summary>
        private void RigD7AdvancedExpander_ExpandedCollapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                AdjustD6SelectionPanelForAdvancedFit();
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the top that PositionD6SelectionPanelForTag sets, without reading the panel.
        /// This lets the fit adjustment restore it after the expander collapses. Returns 314 on an
        /// exception.
        /// </summary>
        private double GetD6SelectionPanelBaseTop(string tag)
        {
            try
            {
                string lower = (tag ?? string.Empty).ToLowerInvariant();
                bool isRear = lower.Contains("rear");
                bool isFront = lower.Contains("front");
                bool fullFourCorners = IsFullFourCornerDetailView();

                if (isRear)
                {
                    return fullFourCorners ? 322.0 : 170.0;
                }

                if (isFront)
                {
                    return 392.0;
                }

                if (lower.Contains("steering") || lower.Contains("throttle") || lower.Contains("clutch") || lower.Contains("brakepedal") || lower.Contains("shifter") || lower.Contains("handbrake"))
                {
                    return 398.0;
                }

                return 314.0;
            }
            catch
            {
                return 314.0;
            }
        }

        /// <summary>
        /// Acts only while both the panel and the expander are visible. When the expander is open
        /// and the base top exceeds 270, the panel moves up to 330 for pedal, steering and shifter
        /// tags or to 220 otherwise; in every other case it returns to the base top. Example: a
        /// front tag at 392 moves to 220 when expanded and back to 392 when collapsed, while a rear
        /// tag at 170 never moves.
        /// </summary>
        private void AdjustD6SelectionPanelForAdvancedFit()
        {
            try
            {
                if (RigD6SelectionPanel == null || RigD6SelectionPanel.Visibility != Visibility.Visible)
                {
                    return;
                }

                if (RigD7AdvancedExpander == null || RigD7AdvancedExpander.Visibility != Visibility.Visible)
                {
                    return;
                }

                double currentTop = GetD6SelectionPanelBaseTop(_rigD6ActiveTag);
                bool expanded = RigD7AdvancedExpander != null && RigD7AdvancedExpander.IsExpanded;
                string lower = (_rigD6ActiveTag ?? string.Empty).ToLowerInvariant();
                bool centerColumn = lower.Contains("steering") || lower.Contains("throttle") || lower.Contains("clutch") || lower.Contains("brakepedal") || lower.Contains("shifter") || lower.Contains("handbrake");
                double nextTop = (expanded && currentTop > 270.0) ? (centerColumn ? 330.0 : 220.0) : currentTop;

                Canvas.SetTop(RigD6SelectionPanel, nextTop);
            }
            catch { }
        }

        /// <summary>
        /// Refreshes both value rows and sliders from the active groups. _rigD6UpdatingSlider stays
        /// true only while this runs and is reset in finally, even after an exception. The value
        /// argument feeds only the primary slider; the text boxes read each group's stored and
        /// display values instead.
        /// </summary>
        private void UpdateD6PrototypePanel(double value, bool updateSlider = true)
        {
            try
            {
                _rigD6UpdatingSlider = true;
                value = Clamp01(value);

                bool hasSecondary = !string.IsNullOrWhiteSpace(_rigD6ActiveSecondaryGroup);
                // The secondary slider reads its group's own value, clamped with Clamp01, because
                // the passed value belongs to the primary group.
                double secondaryValue = hasSecondary ? Clamp01(GetD6PrototypeValue(_rigD6ActiveSecondaryGroup)) : 0.0;
                ConfigureD7PanelSlider(RigD6PrototypeSlider, _rigD6ActiveGroup);
                if (hasSecondary)
                {
                    ConfigureD7PanelSlider(RigD6PrototypeSlider2, _rigD6ActiveSecondaryGroup);
                }

                if (RigD6SelectedLabel != null) RigD6SelectedLabel.Text = GetD6PrototypeEffectsForGroup(_rigD6ActiveGroup);
                if (RigD6SelectedOriginalValue != null) RigD6SelectedOriginalValue.Text = FormatD7Value(_rigD6ActiveGroup, GetD7StoredDisplayValue(_rigD6ActiveGroup));
                if (RigD6SelectedValue != null) RigD6SelectedValue.Text = FormatD7Value(_rigD6ActiveGroup, GetD7DisplayValue(_rigD6ActiveGroup));
                // With updateSlider false, the sliders keep their positions while the texts still
                // refresh.
                if (RigD6PrototypeSlider != null & updateSlider) RigD6PrototypeSlider.Value = ConvertD7VisualValueToPanel(_rigD6ActiveGroup, value);

                if (RigD6SecondaryValueRow != null) RigD6SecondaryValueRow.Visibility = hasSecondary ? Visibility.Visible : Visibility.Collapsed;
                if (RigD6SelectedLabel2 != null) RigD6SelectedLabel2.Text = hasSecondary ? GetD6PrototypeEffectsForGroup(_rigD6ActiveSecondaryGroup) : string.Empty;
                if (RigD6SelectedOriginalValue2 != null) RigD6SelectedOriginalValue2.Text = hasSecondary ? FormatD7Value(_rigD6ActiveSecondaryGroup, GetD7StoredDisplayValue(_rigD6ActiveSecondaryGroup)) : string.Empty;
                if (RigD6SelectedValue2 != null) RigD6SelectedValue2.Text = hasSecondary ? FormatD7Value(_rigD6ActiveSecondaryGroup, GetD7DisplayValue(_rigD6ActiveSecondaryGroup)) : string.Empty;
                // Without a secondary group the second slider is set to 0 and its texts are
                // blanked, with the row collapsed above.
                if (RigD6PrototypeSlider2 != null & updateSlider) RigD6PrototypeSlider2.Value = hasSecondary ? ConvertD7VisualValueToPanel(_rigD6ActiveSecondaryGroup, secondaryValue) : 0.0;

                // The advanced panel is configured before the fit, because the expander's
                // visibility decides whether AdjustD6SelectionPanelForAdvancedFit moves the panel.
                ConfigureD7AdvancedPanelForCurrentSelection();
                AdjustD6SelectionPanelForAdvancedFit();
            }
            catch { }
            finally
            {
                _rigD6UpdatingSlider = false;
            }
        }

        /// <summary>
        /// Shows the advanced expander with up to four rows for the current group pair. When there
        /// are no settings or no Plugin, it collapses the expander through ClearD7AdvancedPanel.
        /// The TC fallback toggle is configured first on both paths. _rigD7ConfiguringAdvancedPanel
        /// is true while the rows are built and is reset in finally. Any exception clears the
        /// panel.
        /// </summary>
        private void ConfigureD7AdvancedPanelForCurrentSelection()
        {
            try
            {
                if (RigD7AdvancedExpander == null) return;
                ConfigureD7TcFallbackToggleForCurrentSelection();

                List<RigD7AdvancedSetting> settings = GetD7AdvancedSettingsForSelection(_rigD6ActiveGroup, _rigD6ActiveSecondaryGroup);
                if (settings == null || settings.Count == 0 || Plugin == null)
                {
                    ClearD7AdvancedPanel();
                    return;
                }

                _rigD7ConfiguringAdvancedPanel = true;
                RigD7AdvancedExpander.Visibility = Visibility.Visible;
                RigD7AdvancedExpander.Header = "More for " + GetD6PrototypeEffectsForGroup(_rigD6ActiveGroup);
                if (RigD7AdvancedEmptyText != null) RigD7AdvancedEmptyText.Visibility = Visibility.Collapsed;
                // Loaded values and old rows are cleared before rebuilding, so nothing from a
                // previous selection lingers.
                _rigD7AdvancedLoadedValues.Clear();
                ClearD7AdvancedRowsOnly();

                // Rows are numbered from 1, and settings after the fourth are not shown.
                for (int i = 0; i < settings.Count && i < 4; i++)
                {
                    ConfigureD7AdvancedRow(i + 1, settings[i]);
                }
            }
            catch
            {
                ClearD7AdvancedPanel();
            }
            finally
            {
                _rigD7ConfiguringAdvancedPanel = false;
            }
        }

        /// <summary>
        /// Collapses the expander and empties its loaded values and rows, and it also reconfigures
        /// the TC fallback toggle. It is called by ClearD6SelectionPanel and by the advanced
        /// panel's empty or failed path.
        /// </summary>
        private void ClearD7AdvancedPanel()
        {
            try
            {
                if (RigD7AdvancedExpander != null) RigD7AdvancedExpander.Visibility = Visibility.Collapsed;
                ConfigureD7TcFallbackToggleForCurrentSelection();
                _rigD7AdvancedLoadedValues.Clear();
                ClearD7AdvancedRowsOnly();
            }
            catch { }
        }
    }
}
