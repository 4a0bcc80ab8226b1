/*
 * Turns pointer events and the settings screen's own state into changes on the rig view: zone
 * navigation, test pulses, right-click back gestures, the detail overlay, the FOV view and the
 * premium toast. The class keeps no state of its own. Each public method reads the screen's state
 * through Func delegates, writes it back through Action delegates, and reports what happened in a
 * short outcome string. Zone clicks go through ResolveVisibleRigNavigationKey and the private
 * Navigate helper. Right-clicks resolve a setup zone with ZoneIdFromKey and stage a pulse with the
 * bridge before any host call. Right-click gestures rely on a handled-until-release flag: a press
 * sets it, and the release schedules a dispatcher callback that clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVLEREN.Core.Setup;

namespace EVLEREN.UI
{
    /// <summary>
    /// Resolves a rig button to its setup zone (the plugin screen has two overloads; this one takes
    /// the button).
    /// </summary>
    public delegate bool RigSetupZoneButtonResolver(Button button, out RigSetupZoneDescriptor descriptor);

    /// <summary>
    /// The rules of the plugin's visible rig surface: zone navigation, right-click test pulses and
    /// back gestures, the detail overlay, the FOV view and the premium toast. The settings screen keeps
    /// its own state and passes it in and out through delegates; each Try method returns false and a
    /// reason instead of throwing.
    /// </summary>
    public static class EvlerenPluginVisibleSurfaceConsumptionAdapter
    {
        /// <summary>
        /// BuildVisibleFloatingNavHintText treats this state name, in any casing, the same as an
        /// empty state: both give the overview's click hint.
        /// </summary>
        private const string OverviewState = "Overview";

        // ---------------------------------------------------------------- zone navigation

        /// <summary>
        /// A zone button on the legacy overview: side pads first offer their L/R chooser; any other
        /// zone opens the detail overlay ("detail" from the overview, "scope" from inside it).
        /// Handle tags (D6:...) belong to the drag handlers and are not navigation.
        /// </summary>
        public static bool TryHandleVisibleLegacyRigZoneButtonClick(
            string rawKey,
            string toolTip,
            bool isHandleTag,
            Func<bool> isTuningViewActive,
            Func<bool> isChooserClickInProgress,
            Func<bool> tryShowSideChooser,
            Action markHandled,
            Action hideSideChooser,
            Action<string> setSelectedLabel,
            Func<string, string, string> resolveNavigationKey,
            Action selectButton,
            Action<string> updateSelection,
            Action<string> configureInspector,
            Action<string, string> updateDetailMasks,
            Action<string, string> setCurrentDetail,
            Action<bool, string, string, string> applyNavigationState,
            Action clearHandlePanel,
            Action updateNavigationHint,
            Action<string> showTuningOverlay,
            out string outcome)
        {
            // Any exception from the caller's delegates becomes a false return, with the exception
            // message as the outcome.
            try
            {
                // A handle tag is rejected before any delegate runs, so a drag on a handle never
                // also navigates. The outcome says which of the two tests stopped the click.
                if (string.IsNullOrWhiteSpace(rawKey) || isHandleTag)
                {
                    outcome = isHandleTag ? "handle tag" : "no key";
                    return false;
                }

                // While the side chooser is still processing its own click, the zone under it is
                // not navigated as well.
                if (isChooserClickInProgress != null && isChooserClickInProgress())
                {
                    outcome = "side chooser click in progress";
                    return false;
                }

                // The tuning flag is read once, before anything changes. It later picks the
                // overlay transition: "scope" when already in the tuning view, "detail" when
                // coming from the overview.
                bool wasInTuningView = isTuningViewActive != null && isTuningViewActive();
                // A side pad can open its chooser only outside the tuning view. When
                // tryShowSideChooser takes the click, navigation is skipped but the event is still
                // marked handled.
                if (!wasInTuningView && tryShowSideChooser != null && tryShowSideChooser())
                {
                    markHandled?.Invoke();
                    outcome = "side chooser shown";
                    return true;
                }

                // Any chooser left open is closed before navigating, so it does not outlive the
                // zone change.
                hideSideChooser?.Invoke();
                // The label is the tool tip's title, or the raw key when the tool tip has none.
                // For example, the tool tip "Seat Pad ::: effects" gives "Seat Pad".
                string label = LabelFromToolTip(toolTip, rawKey);
                setSelectedLabel?.Invoke(label);
                // Without a resolver, the raw key is used as the navigation key unchanged.
                string navigationKey = resolveNavigationKey != null ? resolveNavigationKey(rawKey, label) : rawKey;
                selectButton?.Invoke();
                // The lambda adapts the four-argument applyNavigationState to Navigate's
                // three-argument form by inserting the raw key, so the screen receives both the
                // clicked key and the resolved one.
                Navigate(navigationKey, label, wasInTuningView, updateSelection, configureInspector, updateDetailMasks, setCurrentDetail,
                    (inTuning, key, text) => applyNavigationState?.Invoke(inTuning, rawKey, key, text),
                    clearHandlePanel, updateNavigationHint, showTuningOverlay);
                // markHandled runs only after Navigate returns. If a navigation delegate throws,
                // the catch returns false and the event is left unmarked.
                markHandled?.Invoke();
                outcome = "navigated to " + navigationKey;
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the outcome, so the caller can log why the click
                // did nothing.
                outcome = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The same navigation for a zone clicked on the shared overview, keyed by the zone id.
        /// </summary>
        public static bool TryHandleVisibleSharedRigZoneClick(
            RigZoneInteractionEventArgs e,
            Func<bool> isTuningViewActive,
            Action hideSideChooser,
            Action<string> setSelectedLabel,
            Func<string, string, string> resolveNavigationKey,
            Action<string> updateSelection,
            Action<string> configureInspector,
            Action<string, string> updateDetailMasks,
            Action<string, string> setCurrentDetail,
            Action<bool, string, string> applyNavigationState,
            Action clearHandlePanel,
            Action updateNavigationHint,
            Action<string> showTuningOverlay,
            out string outcome)
        {
            try
            {
                // A missing event or a blank zone id stops the click before any screen state is
                // touched.
                if (e == null || string.IsNullOrWhiteSpace(e.ZoneId))
                {
                    outcome = "no zone";
                    return false;
                }

                hideSideChooser?.Invoke();
                // The label is the catalog's display name for the zone id, not a tool tip title.
                string label = RigSetupZoneCatalog.BuildDisplayName(e.ZoneId);
                setSelectedLabel?.Invoke(label);
                string navigationKey = resolveNavigationKey != null ? resolveNavigationKey(e.ZoneId, label) : e.ZoneId;
                // The tuning flag is read here, after the label is set. No side chooser is
                // offered, so any click with a zone id navigates. Marking the event handled is
                // left to TryDispatchVisibleRigZoneEvent.
                bool wasInTuningView = isTuningViewActive != null && isTuningViewActive();
                Navigate(navigationKey, label, wasInTuningView, updateSelection, configureInspector, updateDetailMasks, setCurrentDetail,
                    applyNavigationState, clearHandlePanel, updateNavigationHint, showTuningOverlay);
                outcome = "navigated to " + navigationKey;
                return true;
            }
            catch (Exception ex)
            {
                outcome = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps shared-overview zone ids onto the screen's navigation keys; other keys pass through.
        /// </summary>
        public static string ResolveVisibleRigNavigationKey(string key, string label)
        {
            // The key is trimmed. An empty key falls back to the trimmed label, which may itself
            // be empty.
            string k = (key ?? string.Empty).Trim();
            if (k.Length == 0)
                return (label ?? string.Empty).Trim();
            // Keys the catalog does not know, such as legacy button keys, pass through trimmed.
            if (!RigSetupZoneCatalog.IsKnownZoneId(k))
                return k;

            // The catalog family picks the key, and the side pads are told apart by their suffix.
            // For example, "SeatBottom.Side.Right" gives "SeatPadRight". Any other zone in the
            // SeatBottom or Backrest family gives "Seat".
            switch (RigSetupZoneCatalog.InferFamily(k))
            {
                case "Pedals":
                    return "Pedals";
                case "SeatBottom":
                    return k.EndsWith("Side.Left", StringComparison.OrdinalIgnoreCase) ? "SeatPadLeft"
                        : k.EndsWith("Side.Right", StringComparison.OrdinalIgnoreCase) ? "SeatPadRight" : "Seat";
                case "Backrest":
                    return k.EndsWith("Side.Left", StringComparison.OrdinalIgnoreCase) ? "BackrestPadLeft"
                        : k.EndsWith("Side.Right", StringComparison.OrdinalIgnoreCase) ? "BackrestPadRight" : "Seat";
            }

            // A corner id becomes "Output" plus the corner in words, so "4Corner.FL" gives
            // "OutputFrontLeft". Every other known zone id falls through to "Powertrain".
            if (k.StartsWith("4Corner.", StringComparison.OrdinalIgnoreCase))
                return "Output" + CornerWords(k.Substring("4Corner.".Length));
            return "Powertrain";
        }

        /// <summary>
        /// Hands a zone event to its handler unless another handler already took it.
        /// </summary>
        public static bool TryDispatchVisibleRigZoneEvent(RigZoneInteractionEventArgs e, Func<RigZoneInteractionEventArgs, bool> handler, out string outcome)
        {
            // An event already marked handled is skipped, so two subscribers cannot both act on
            // one click. A null event reports "no event". A null handler with a live event reports
            // "already handled".
            if (e == null || handler == null || e.Handled)
            {
                outcome = e == null ? "no event" : "already handled";
                return false;
            }

            // Only a true result from the handler marks the event handled. A false result leaves
            // it free for a later handler.
            bool handled = handler(e);
            if (handled)
                e.Handled = true;
            outcome = handled ? "handled" : "not handled";
            return handled;
        }

        // ---------------------------------------------------------------- setup zones and test pulses

        public static bool TryResolveVisibleSetupZone(string key, string label, out RigSetupZoneDescriptor descriptor)
        {
            // The descriptor is cleared first, so every false return leaves it null.
            descriptor = null;
            string zoneId = ResolveVisibleSetupZoneId(key, label);
            // An empty id short-circuits the catalog lookup and returns false.
            return zoneId.Length > 0 && RigSetupZoneCatalog.TryGetDescriptor(zoneId, out descriptor);
        }

        /// <summary>
        /// The setup zone a rig key stands for: a catalog id (optionally as "RigSetupZone:id"), a
        /// corner output, or a seat/backrest/pedal shape of the legacy overview. Empty when none.
        /// </summary>
        public static string ResolveVisibleSetupZoneId(string key, string label)
        {
            // The key is tried first and the label only when the key resolves to nothing. For
            // example, key "" with label "RearRight" gives "4Corner.RR".
            string zoneId = ZoneIdFromKey(key);
            return zoneId.Length > 0 ? zoneId : ZoneIdFromKey(label);
        }

        /// <summary>
        /// The zone behind an L/R choice of the side chooser ("FrontLeft", "SeatPadRight",
        /// "Backrest.Top.Left", ...). Region choices have none.
        /// </summary>
        public static string ResolveVisibleSetupZoneIdFromOverviewChoiceKey(string choiceKey)
        {
            // Uses the same normalisation as rig keys. Region choices hit the default case and
            // come back empty.
            return ZoneIdFromKey(choiceKey);
        }

        public static bool IsVisibleTestPulseCandidateKey(string key, string label)
        {
            // Only the zone id is resolved here; no descriptor is looked up.
            return ResolveVisibleSetupZoneId(key, label).Length > 0;
        }

        /// <summary>
        /// A group zone has a preview of its children appended in parentheses after its display
        /// name.
        /// </summary>
        public static string BuildVisibleSetupZoneTargetText(RigSetupZoneDescriptor descriptor)
        {
            if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.ZoneId))
                return "No setup zone";
            return RigSetupZoneCatalog.BuildDisplayName(descriptor.ZoneId)
                + (descriptor.IsGroup ? " (" + RigSetupZoneCatalog.BuildChildrenPreview(descriptor) + ")" : string.Empty);
        }

        /// <summary>
        /// Gives one of three texts. With no descriptor it returns the hover prompt. A null or
        /// rejected result gives the rejection with its status, or "no result". Otherwise it gives
        /// the queued text with the zone's display name.
        /// </summary>
        public static string BuildVisibleTestPulseQueuedText(RigSetupZoneDescriptor descriptor, RigTestPulseBridgeResult bridgeResult)
        {
            if (descriptor == null)
                return "Right-click : test";
            if (bridgeResult == null || !bridgeResult.Accepted)
                return "Pulse rejected : " + (bridgeResult == null ? "no result" : bridgeResult.Status);
            return "Pulse queued : " + RigSetupZoneCatalog.BuildDisplayName(descriptor.ZoneId);
        }

        public static bool TryCaptureVisibleSetupZoneTarget(
            RigSetupZoneDescriptor descriptor,
            Action<string> setZoneId,
            Action<string> setRouteKey,
            Action<string> setFamily,
            out string detail)
        {
            // The check comes before any setter runs, so a missing zone never partly overwrites
            // the stored target.
            if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.ZoneId))
            {
                detail = "no zone";
                return false;
            }

            // The setters run in order: id, route key, family. The detail reports the zone id.
            setZoneId?.Invoke(descriptor.ZoneId);
            setRouteKey?.Invoke(descriptor.RouteKey);
            setFamily?.Invoke(descriptor.Family);
            detail = descriptor.ZoneId;
            return true;
        }

        /// <summary>
        /// Builds the request for a zone, submits it to the bridge and, once accepted, to the host.
        /// The returned result carries the host's message as its status.
        /// </summary>
        public static RigTestPulseBridgeResult StageVisibleTestPulseRequest(
            RigSetupZoneDescriptor descriptor,
            string origin,
            string requester,
            RigTestPulseBridge bridge,
            Action<RigTestPulseRequest> storeRequest,
            Action<RigTestPulseBridgeResult> storeResult,
            Action clearRequest,
            Func<RigTestPulseRequest, string, string> submitToHost,
            out string detail)
        {
            // A missing descriptor or bridge clears any stored request and returns a rejected
            // result built here, without calling the bridge.
            if (descriptor == null || bridge == null)
            {
                clearRequest?.Invoke();
                detail = "No RigZone target";
                return RigTestPulseBridgeResult.RejectedResult(detail);
            }

            // The request is stored before submission. If the bridge rejects it, it is cleared
            // again below, while the rejected result stays stored through storeResult.
            var request = new RigTestPulseRequest(descriptor, origin, requester);
            storeRequest?.Invoke(request);
            RigTestPulseBridgeResult result = bridge.Submit(request);
            storeResult?.Invoke(result);
            if (!result.Accepted)
            {
                clearRequest?.Invoke();
                detail = result.Status;
                return result;
            }

            // The host is called only after the bridge accepts, and receives the bridge's request
            // id. A blank host message keeps the bridge's status. The returned result is newly
            // built, so storeResult holds the bridge's status while the caller gets the host
            // message.
            string hostMessage = submitToHost == null ? string.Empty : submitToHost(request, result.RequestId);
            detail = string.IsNullOrWhiteSpace(hostMessage) ? result.Status : hostMessage;
            return RigTestPulseBridgeResult.AcceptedResult(result.RequestId, detail);
        }

        public static bool TryStoreVisibleTestPulseRequestPreviewState(
            RigTestPulseRequest request,
            Action<RigTestPulseRequest> setRequest,
            Action<string> setPreview,
            out string detail)
        {
            // A null request clears the state (request null, preview empty) and is the only case
            // that returns false.
            setRequest?.Invoke(request);
            setPreview?.Invoke(request == null ? string.Empty : request.Preview);
            detail = request == null ? "cleared" : request.Preview;
            return request != null;
        }

        public static bool TryStoreVisibleTestPulseBridgeStatusState(
            RigTestPulseBridgeResult result,
            Action<string> setRequestId,
            Action<string> setStatus,
            out string detail)
        {
            // A null result clears both the id and the status to empty strings and returns false.
            setRequestId?.Invoke(result == null ? string.Empty : result.RequestId);
            setStatus?.Invoke(result == null ? string.Empty : result.Status);
            detail = result == null ? "no result" : result.Status;
            return result != null;
        }

        public static bool TryClearVisibleTestPulseRequestState(
            Action<RigTestPulseRequest> setRequest,
            Action<string> setPreview,
            Action<string> setRequestId,
            Action<string> setStatus,
            out string detail)
        {
            // All four pieces of request state are reset, and the method always reports success.
            setRequest?.Invoke(null);
            setPreview?.Invoke(string.Empty);
            setRequestId?.Invoke(string.Empty);
            setStatus?.Invoke(string.Empty);
            detail = "cleared";
            return true;
        }

        /// <summary>
        /// A right-click on a shared-overview zone stages its test pulse; the queued text becomes the
        /// zone's hint.
        /// </summary>
        public static bool TryHandleVisibleSharedRigZoneRightClick(
            RigZoneInteractionEventArgs e,
            Action<RigSetupZoneDescriptor> captureZone,
            Func<RigSetupZoneDescriptor, string, RigTestPulseBridgeResult> stagePulse,
            Func<RigSetupZoneDescriptor, RigTestPulseBridgeResult, string> buildQueuedText,
            string origin,
            out string outcome)
        {
            // A missing zone, or no stage delegate, stops the click before the zone is captured.
            RigSetupZoneDescriptor descriptor = e == null ? null : e.Descriptor;
            if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.ZoneId) || stagePulse == null)
            {
                outcome = "no zone";
                return false;
            }

            // The zone is captured before staging, so the stored target names this zone even when
            // the bridge rejects the pulse.
            captureZone?.Invoke(descriptor);
            RigTestPulseBridgeResult result = stagePulse(descriptor, origin);
            // The queued or rejected text goes back to the raising control in HintText. Setting
            // Handled makes TryDispatchVisibleRigZoneEvent skip the event for other handlers.
            e.HintText = buildQueuedText == null ? string.Empty : buildQueuedText(descriptor, result);
            e.Handled = true;
            outcome = e.HintText;
            return true;
        }

        /// <summary>
        /// A right-click on a test-pulse zone of the legacy overview (outside the FOV view) stages the
        /// pulse and pins the queued hint for 1.5 s.
        /// </summary>
        public static bool TryShowVisibleOverviewRightClickTestPulseHint(
            MouseButtonEventArgs e,
            Canvas canvas,
            Func<bool> isFovViewActive,
            Func<DependencyObject, Button> findButtonFromSource,
            Func<Point, Button> findButtonAtPoint,
            Func<Button, bool> isCandidate,
            RigSetupZoneButtonResolver resolveZone,
            Action<RigSetupZoneDescriptor> captureZone,
            Func<RigSetupZoneDescriptor, string, RigTestPulseBridgeResult> stagePulse,
            Func<RigSetupZoneDescriptor, RigTestPulseBridgeResult, string> buildQueuedText,
            Action<DateTime> lockHintUntilUtc,
            Action<MouseEventArgs, string> showHint,
            out bool consumed,
            out string missReason)
        {
            // consumed is set to false first, so every exit path, including the catch, reports the
            // click as not consumed.
            consumed = false;
            try
            {
                if (e == null || canvas == null)
                {
                    missReason = "no event";
                    return false;
                }

                // No pulse is staged from the FOV view. When TryHandleVisibleGlobalRightClickEvent
                // is wired to this method, the false return lets it go on to backOrClear.
                if (isFovViewActive != null && isFovViewActive())
                {
                    missReason = "FOV view";
                    return false;
                }

                // The button under the event source is tried first. If that gives null or the
                // delegate is absent, the button is hit-tested at the pointer position relative to
                // the canvas.
                Button button = findButtonFromSource?.Invoke(e.OriginalSource as DependencyObject)
                    ?? findButtonAtPoint?.Invoke(e.GetPosition(canvas));
                RigSetupZoneDescriptor descriptor;
                // A missing resolver counts as a miss, but a missing candidate test accepts any
                // button.
                if (button == null || (isCandidate != null && !isCandidate(button)) || resolveZone == null || !resolveZone(button, out descriptor))
                {
                    missReason = "no test-pulse zone";
                    return false;
                }

                captureZone?.Invoke(descriptor);
                // The origin is always "RigOverview.RightClick". Without a stage delegate the
                // result is null, and BuildVisibleTestPulseQueuedText then gives "Pulse rejected :
                // no result".
                RigTestPulseBridgeResult result = stagePulse == null ? null : stagePulse(descriptor, "RigOverview.RightClick");
                string text = buildQueuedText == null ? string.Empty : buildQueuedText(descriptor, result);
                // A click at time t pins the hint until t + 1.5 s in UTC.
                // TryShowVisibleTestPulseHoverHintIfRelevant checks this lock, so a hover cannot
                // replace the pinned hint in that time.
                lockHintUntilUtc?.Invoke(DateTime.UtcNow.AddSeconds(1.5));
                showHint?.Invoke(e, text);
                // Handled and consumed are set only after the hint has been shown.
                e.Handled = true;
                consumed = true;
                missReason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                missReason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hovering a test-pulse zone tells how to test it, unless a pinned hint is showing.
        /// </summary>
        public static bool TryShowVisibleTestPulseHoverHintIfRelevant(
            Button button,
            MouseEventArgs e,
            Func<bool> isHintLocked,
            Func<Button, string> getToolTip,
            Func<string, string, bool> isCandidateKey,
            Action<MouseEventArgs, string> showHint,
            out string hoverKey)
        {
            // hoverKey is the button's Tag when it is a string, otherwise empty. It is set even on
            // the early false returns.
            hoverKey = button == null ? string.Empty : button.Tag as string ?? string.Empty;
            // While a hint is pinned, hovering shows nothing.
            if (button == null || (isHintLocked != null && isHintLocked()))
                return false;
            string label = getToolTip == null ? string.Empty : getToolTip(button);
            if (isCandidateKey == null || !isCandidateKey(hoverKey, label))
                return false;
            // This is the same prompt that BuildVisibleTestPulseQueuedText gives when there is no
            // descriptor.
            showHint?.Invoke(e, "Right-click : test");
            return true;
        }

        // ---------------------------------------------------------------- right-click gestures

        public static bool TryInstallVisibleGlobalRightClickHandlers(
            UIElement host,
            MouseButtonEventHandler previewRightButtonDown,
            MouseButtonEventHandler previewRightButtonUp,
            MouseButtonEventHandler previewMouseUp,
            out string outcome)
        {
            // Without a host, none of the three handlers is attached.
            if (host == null)
            {
                outcome = "no host";
                return false;
            }

            // Handled events are seen too, so a right-click that a child already took still counts.
            host.AddHandler(UIElement.PreviewMouseRightButtonDownEvent, previewRightButtonDown, true);
            host.AddHandler(UIElement.PreviewMouseRightButtonUpEvent, previewRightButtonUp, true);
            host.AddHandler(UIElement.PreviewMouseUpEvent, previewMouseUp, true);
            outcome = "installed";
            return true;
        }

        /// <summary>
        /// On the rig surface a right-click first tries a test-pulse hint, else steps back one level.
        /// A press counts once until its release, and the release schedules the reset.
        /// </summary>
        public static bool TryHandleVisibleGlobalRightClickEvent(
            MouseButtonEventArgs e,
            bool isButtonDown,
            Func<DependencyObject, bool> isInsideRigSurface,
            Func<MouseButtonEventArgs, bool> tryShowZoneHint,
            Func<bool> getHandledUntilRelease,
            Action<bool> setHandledUntilRelease,
            Action scheduleReset,
            Func<bool> backOrClear,
            out string outcome)
        {
            // Events from outside the rig surface are ignored, and the handled-until-release flag
            // is left as it was.
            if (e == null || isInsideRigSurface == null || !isInsideRigSurface(e.OriginalSource as DependencyObject))
            {
                outcome = "outside the rig surface";
                return false;
            }

            // The flag is read once and decides both the release branch and the press branch.
            bool handledUntilRelease = getHandledUntilRelease != null && getHandledUntilRelease();
            // A release is swallowed and schedules the reset only when its press was handled. The
            // flag therefore stays set for the whole press and is cleared only by the scheduled
            // reset. The return value tells whether the press was handled.
            if (!isButtonDown)
            {
                if (handledUntilRelease)
                {
                    e.Handled = true;
                    scheduleReset?.Invoke();
                }

                outcome = "release";
                return handledUntilRelease;
            }

            // A further press event before the release is swallowed without acting again, so one
            // press never steps back twice.
            if (handledUntilRelease)
            {
                e.Handled = true;
                outcome = "already handled";
                return true;
            }

            // The zone hint is tried first, and backOrClear runs only if the hint declines. So
            // staging a pulse never also steps back.
            bool handled = (tryShowZoneHint != null && tryShowZoneHint(e)) || (backOrClear != null && backOrClear());
            if (handled)
            {
                // The flag is set only when something acted. An unhandled press leaves its release
                // unswallowed.
                setHandledUntilRelease?.Invoke(true);
                e.Handled = true;
            }

            outcome = handled ? "handled" : "nothing to do";
            return handled;
        }

        public static bool TryScheduleVisibleRightClickGestureReset(
            Dispatcher dispatcher,
            Func<bool> getResetQueued,
            Action<bool> setResetQueued,
            Action<bool> setHandledUntilRelease,
            out string outcome)
        {
            // Without a dispatcher, the flag is cleared at once. The method still returns false,
            // though the reset did happen.
            if (dispatcher == null)
            {
                setHandledUntilRelease?.Invoke(false);
                outcome = "reset now";
                return false;
            }

            // Only one reset is queued at a time. A repeated release returns true without queuing
            // another.
            if (getResetQueued != null && getResetQueued())
            {
                outcome = "already queued";
                return true;
            }

            // The queued flag is set before BeginInvoke. The reset then runs later at Input
            // priority rather than inside the release handler, so handlers for the same release
            // that run before the callback still see the flag set.
            setResetQueued?.Invoke(true);
            dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // The callback clears the handled flag and then the queued flag, making both ready
                // for the next press.
                setHandledUntilRelease?.Invoke(false);
                setResetQueued?.Invoke(false);
            }));
            outcome = "queued";
            return true;
        }

        public static bool TryHandleVisibleRightClickOnce(
            MouseButtonEventArgs e,
            Func<bool> getHandledUntilRelease,
            Action<bool> setHandledUntilRelease,
            Func<bool> backOrClear,
            out bool handled,
            out string outcome)
        {
            // Follows the same once-per-press rule as the global handler, but with no surface
            // check and no zone hint. The event may be null.
            if (getHandledUntilRelease != null && getHandledUntilRelease())
            {
                handled = true;
                if (e != null) e.Handled = true;
                outcome = "already handled";
                return true;
            }

            // handled reports whether backOrClear stepped back. A missing delegate counts as
            // nothing done.
            handled = backOrClear != null && backOrClear();
            if (handled)
            {
                setHandledUntilRelease?.Invoke(true);
                if (e != null) e.Handled = true;
            }

            // The method always returns true; whether it stepped back is reported only through
            // handled.
            outcome = handled ? "stepped back" : "nothing to do";
            return true;
        }

        // ---------------------------------------------------------------- floating navigation hint

        /// <summary>
        /// The hint shows only over blank rig space: not over any excluded element nor over a handle.
        /// </summary>
        public static bool TryShouldShowVisibleFloatingNavHintForSource(
            DependencyObject source,
            DependencyObject[] excludedElements,
            Func<DependencyObject, DependencyObject, bool> isSourceInsideElement,
            Func<DependencyObject, bool> isSourceInsideHandle,
            out bool shouldShow,
            out string outcome)
        {
            // shouldShow defaults to false. A null source or a missing containment test returns
            // false, meaning no decision was made.
            shouldShow = false;
            if (source == null || isSourceInsideElement == null)
            {
                outcome = "no source";
                return false;
            }

            // A null array counts as empty and null entries are skipped. The first element
            // containing the source ends the search with a true return but no hint.
            foreach (DependencyObject element in excludedElements ?? new DependencyObject[0])
            {
                if (element != null && isSourceInsideElement(source, element))
                {
                    outcome = "over an excluded element";
                    return true;
                }
            }

            // Handles are checked only after the excluded elements.
            if (isSourceInsideHandle != null && isSourceInsideHandle(source))
            {
                outcome = "over a handle";
                return true;
            }

            shouldShow = true;
            outcome = "blank space";
            return true;
        }

        public static string BuildVisibleFloatingNavHintText(string state, bool fullFourCornerView, string region)
        {
            // An empty state or the overview state always gives "Click : rig detail".
            if (string.IsNullOrWhiteSpace(state) || string.Equals(state, OverviewState, StringComparison.OrdinalIgnoreCase))
                return "Click : rig detail";
            string r = (region ?? string.Empty).Trim();
            // In any other state, a full four-corner view whose region is in the list gets a click
            // prompt. For example, region " Rear " gives "Click : rear detail", since the region
            // is trimmed and matched ignoring case. Anything else gets the back prompt.
            if (fullFourCornerView && new[] { "Front", "Rear", "Left", "Right", "Powertrain" }.Contains(r, StringComparer.OrdinalIgnoreCase))
                return "Click : " + r.ToLowerInvariant() + " detail";
            return "Right-click : back";
        }

        // ---------------------------------------------------------------- detail overlay

        /// <summary>
        /// "detail" grows the overlay in, "scope" slides it in from the right.
        /// </summary>
        public static bool TryShowVisibleDetailOverlay(
            FrameworkElement overlay,
            ScaleTransform scale,
            TranslateTransform translate,
            string transitionMode,
            Action afterShow,
            out string outcome)
        {
            // afterShow still runs when there is no overlay, so the caller's follow-up step is not
            // skipped.
            if (overlay == null)
            {
                outcome = "no overlay";
                afterShow?.Invoke();
                return false;
            }

            // All the animations share one 180 ms duration.
            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            // The overlay is made visible before its fade-in starts; while collapsed, nothing of
            // it would be seen.
            overlay.Visibility = Visibility.Visible;
            overlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, duration));
            // For "scope", passing null removes any scale animation and the overlay slides in from
            // 24 px to 0. For any other mode, it grows from 0.94 to 1 and any translate animation
            // is removed.
            bool scope = string.Equals(transitionMode, "scope", StringComparison.OrdinalIgnoreCase);
            if (scale != null)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scope ? null : new DoubleAnimation(0.94, 1.0, duration));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scope ? null : new DoubleAnimation(0.94, 1.0, duration));
            }

            translate?.BeginAnimation(TranslateTransform.XProperty, scope ? new DoubleAnimation(24.0, 0.0, duration) : null);
            // afterShow runs at once, without waiting for the 180 ms animation to finish.
            afterShow?.Invoke();
            outcome = scope ? "scope" : "detail";
            return true;
        }

        public static bool TryHideVisibleDetailOverlay(
            FrameworkElement overlay,
            ScaleTransform scale,
            TranslateTransform translate,
            Action beforeHide,
            Action afterHide,
            out string outcome)
        {
            // beforeHide runs even when there is no overlay.
            beforeHide?.Invoke();
            if (overlay == null)
            {
                afterHide?.Invoke();
                outcome = "no overlay";
                return false;
            }

            // The fade starts from the current opacity, so hiding halfway through a fade-in does
            // not jump to full opacity.
            var fade = new DoubleAnimation(overlay.Opacity, 0.0, new Duration(TimeSpan.FromMilliseconds(150)));
            // afterHide runs only once the 150 ms fade completes, after HideImmediate has reset
            // the transforms. This is unlike the show path, which calls its follow-up at once.
            fade.Completed += (s, e) =>
            {
                HideImmediate(overlay, scale, translate);
                afterHide?.Invoke();
            };
            overlay.BeginAnimation(UIElement.OpacityProperty, fade);
            outcome = "hiding";
            return true;
        }

        public static bool TryHideVisibleDetailOverlayImmediate(FrameworkElement overlay, ScaleTransform scale, TranslateTransform translate, out string outcome)
        {
            // The outcome is set before the null check, so both paths report it.
            outcome = overlay == null ? "no overlay" : "hidden";
            if (overlay == null)
                return false;
            HideImmediate(overlay, scale, translate);
            return true;
        }

        // ---------------------------------------------------------------- shared overview, FOV and detail

        public static bool TryInstallVisibleOverview(
            Canvas canvas,
            EvlerenUiHostProfile profile,
            bool layoutSelectionMode,
            string elementName,
            string hostName,
            EventHandler<RigZoneInteractionEventArgs> rigZoneClicked,
            EventHandler<RigZoneInteractionEventArgs> rigZoneRightClicked,
            EventHandler<EvlerenUiViewRequestEventArgs> viewRequested,
            out EvlerenRigOverviewControl overviewControl,
            out string outcome)
        {
            // overviewControl stays null on every failed install.
            overviewControl = null;
            // The profile must list RigOverview among its shared views. Otherwise the outcome
            // names the host.
            if (canvas == null || profile == null || !profile.SharedControlViews.Contains(EvlerenUiViewId.RigOverview))
            {
                outcome = "the " + (hostName ?? "host") + " profile has no shared overview";
                return false;
            }

            // The constructor flag tells the control whether the profile also shares the FOV view.
            // Each size comes from Size: for example, with Width NaN and ActualWidth 0, the design
            // width is used.
            overviewControl = new EvlerenRigOverviewControl(profile.SharedControlViews.Contains(EvlerenUiViewId.RigFov))
            {
                Name = elementName,
                Width = Size(canvas.Width, canvas.ActualWidth, EvlerenRigOverviewControl.DesignWidth),
                Height = Size(canvas.Height, canvas.ActualHeight, EvlerenRigOverviewControl.DesignHeight),
            };
            overviewControl.SetSetupLayoutSelectionMode(layoutSelectionMode);
            overviewControl.RigZoneClicked += rigZoneClicked;
            overviewControl.RigZoneRightClicked += rigZoneRightClicked;
            overviewControl.ViewRequested += viewRequested;
            // The control is placed at the canvas origin.
            Canvas.SetLeft(overviewControl, 0);
            Canvas.SetTop(overviewControl, 0);
            canvas.Children.Add(overviewControl);
            outcome = "installed";
            return true;
        }

        public static bool TrySetVisibleOverviewFovMode(EvlerenRigOverviewControl overview, bool active, out string outcome)
        {
            // The outcome is worked out before the call, and SetFovMode is called only when an
            // overview exists.
            outcome = overview == null ? "no overview" : (active ? "FOV" : "overview");
            overview?.SetFovMode(active);
            return overview != null;
        }

        public static bool TryInstallVisibleFov(
            Canvas canvas,
            object dataContext,
            EvlerenUiHostProfile profile,
            EventHandler<EvlerenUiHostCommandRequestedEventArgs> hostCommandRequested,
            EventHandler<EvlerenUiViewRequestEventArgs> viewRequested,
            out EvlerenRigFovControl fovControl,
            out string outcome)
        {
            // fovControl stays null when the profile does not share the FOV.
            fovControl = null;
            if (canvas == null || profile == null || !profile.SharedControlViews.Contains(EvlerenUiViewId.RigFov))
            {
                outcome = "no shared FOV in this profile";
                return false;
            }

            // The control starts collapsed until TryShowVisibleFov shows it. It sits at a fixed
            // canvas position with Z index 200.
            fovControl = new EvlerenRigFovControl { DataContext = dataContext, Visibility = Visibility.Collapsed };
            fovControl.HostCommandRequested += hostCommandRequested;
            fovControl.ViewRequested += viewRequested;
            Canvas.SetLeft(fovControl, 24);
            Canvas.SetTop(fovControl, 460);
            Panel.SetZIndex(fovControl, 200);
            canvas.Children.Add(fovControl);
            outcome = "installed";
            return true;
        }

        /// <summary>
        /// The shared read-out joins the host's FOV layer, which keeps the inputs and the side view;
        /// without the shared control the host's layer is shown alone.
        /// </summary>
        public static bool TryShowVisibleFov(EvlerenRigFovControl fovControl, object dataContext, EvlerenUiHostProfile profile, Action<bool> setLegacyFallbackActive, out string outcome)
        {
            // Without the shared control, only the host's layer is turned on, and false is
            // returned.
            if (fovControl == null || profile == null || !profile.SharedControlViews.Contains(EvlerenUiViewId.RigFov))
            {
                setLegacyFallbackActive?.Invoke(true);
                outcome = "legacy FOV layer";
                return false;
            }

            // The data context is refreshed on every show, so the control binds the current
            // context.
            fovControl.DataContext = dataContext;
            fovControl.Visibility = Visibility.Visible;
            // The host's layer stays on next to the shared control, which carries only the
            // read-out.
            setLegacyFallbackActive?.Invoke(true);
            outcome = "shared FOV";
            return true;
        }

        public static bool TryHideVisibleFov(EvlerenRigFovControl fovControl, Action<bool> setLegacyFallbackActive, out string outcome)
        {
            // The FOV control is collapsed when present and the host's layer is always turned off.
            // A null control still reports success.
            if (fovControl != null)
                fovControl.Visibility = Visibility.Collapsed;
            setLegacyFallbackActive?.Invoke(false);
            outcome = "hidden";
            return true;
        }

        public static bool TrySetVisibleFovFallbackLayer(UIElement legacyLayer, bool active, out string outcome)
        {
            // The outcome is set before the null check, so a missing layer still reports why.
            outcome = legacyLayer == null ? "no legacy layer" : (active ? "shown" : "hidden");
            if (legacyLayer == null)
                return false;
            legacyLayer.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// Once: installs the shared FOV and, when it is there, takes the legacy layer down and tells
        /// the root the overview is showing.
        /// </summary>
        public static bool TryPrepareVisibleFovOwnership(
            Func<bool> isApplied,
            Action markApplied,
            Func<bool> ensureSharedFov,
            Action<bool> setLegacyFallbackActive,
            Action<EvlerenUiViewId> syncRootView,
            out string outcome)
        {
            // When already applied, the method returns true without doing anything.
            if (isApplied != null && isApplied())
            {
                outcome = "already applied";
                return true;
            }

            // The method is marked applied before it tries, so a failed ensureSharedFov is not
            // retried on later calls, and the host's layer stays up.
            markApplied?.Invoke();
            if (ensureSharedFov == null || !ensureSharedFov())
            {
                outcome = "legacy FOV layer stays";
                return false;
            }

            // Only on success is the host's layer turned off and the root moved to the overview.
            setLegacyFallbackActive?.Invoke(false);
            syncRootView?.Invoke(EvlerenUiViewId.RigOverview);
            outcome = "shared FOV owns the view";
            return true;
        }

        public static bool TryHandleVisibleOverviewViewRequest(EvlerenUiViewRequestEventArgs e, Action showFov, Func<EvlerenUiViewId, bool> requestRootView, out string outcome)
        {
            if (e == null)
            {
                outcome = "no request";
                return false;
            }

            // A FOV request is handled locally, and every other view goes to the root. The request
            // is marked handled either way, and requestRootView's result is ignored.
            if (e.RequestedView == EvlerenUiViewId.RigFov)
                showFov?.Invoke();
            else
                requestRootView?.Invoke(e.RequestedView);
            e.Handled = true;
            outcome = e.RequestedView.ToString();
            return true;
        }

        /// <summary>
        /// Leaving the FOV hides it first; only a view other than the overview is then asked of the root.
        /// </summary>
        public static bool TryHandleVisibleFovViewRequest(EvlerenUiViewRequestEventArgs e, Action hideFov, Func<EvlerenUiViewId, bool> requestRootView, out string outcome)
        {
            // A FOV request while already in the FOV is left unhandled.
            if (e == null || e.RequestedView == EvlerenUiViewId.RigFov)
            {
                outcome = "stays on FOV";
                return false;
            }

            hideFov?.Invoke();
            // For an overview request, hiding the FOV is enough; the root is not asked.
            if (e.RequestedView != EvlerenUiViewId.RigOverview)
                requestRootView?.Invoke(e.RequestedView);
            e.Handled = true;
            outcome = e.RequestedView.ToString();
            return true;
        }

        public static bool TryHandleVisibleDetailViewRequest(EvlerenUiViewRequestEventArgs e, Action backToRig, Func<EvlerenUiViewId, bool> requestRootView, out string outcome)
        {
            if (e == null)
            {
                outcome = "no request";
                return false;
            }

            // Rig and RigOverview requests both return to the rig through backToRig. Any other
            // view goes to the root.
            if (e.RequestedView == EvlerenUiViewId.Rig || e.RequestedView == EvlerenUiViewId.RigOverview)
                backToRig?.Invoke();
            else
                requestRootView?.Invoke(e.RequestedView);
            e.Handled = true;
            outcome = e.RequestedView.ToString();
            return true;
        }

        /// <summary>
        /// Once: puts the shared detail header on the detail canvas and brings it in line with the
        /// current state. The overlay and the host's extra detail elements stay with the host.
        /// </summary>
        public static bool TryPrepareVisibleDetail(
            Func<bool> isAttempted,
            Action markAttempted,
            FrameworkElement overlay,
            Canvas detailCanvas,
            List<FrameworkElement> additionalOwnedElements,
            object dataContext,
            EvlerenUiHostProfile profile,
            EventHandler<EvlerenUiHostCommandRequestedEventArgs> hostCommandRequested,
            EventHandler<EvlerenUiViewRequestEventArgs> viewRequested,
            Action<EvlerenRigDetailControl> storeDetailControl,
            Action syncRootDetailView,
            Action syncDetailOwnership,
            out EvlerenRigDetailControl detailControl,
            out string skipReason)
        {
            // detailControl stays null unless the control is created on this call.
            detailControl = null;
            // Unlike TryPrepareVisibleFovOwnership, a repeat call returns false with a skip
            // reason.
            if (isAttempted != null && isAttempted())
            {
                skipReason = "already attempted";
                return false;
            }

            // The attempt is marked before the profile check, so a profile without a shared Rig
            // view is not checked again.
            markAttempted?.Invoke();
            if (detailCanvas == null || profile == null || !profile.SharedControlViews.Contains(EvlerenUiViewId.Rig))
            {
                skipReason = "no shared detail in this profile";
                return false;
            }

            // The header sits at a fixed offset of 12, 12 with Z index 150.
            detailControl = new EvlerenRigDetailControl { DataContext = dataContext };
            detailControl.ViewRequested += viewRequested;
            Canvas.SetLeft(detailControl, 12);
            Canvas.SetTop(detailControl, 12);
            Panel.SetZIndex(detailControl, 150);
            detailCanvas.Children.Add(detailControl);
            // The control is stored before the two syncs run, and the root view is synced before
            // ownership.
            storeDetailControl?.Invoke(detailControl);
            syncRootDetailView?.Invoke();
            syncDetailOwnership?.Invoke();
            skipReason = string.Empty;
            return true;
        }

        /// <summary>
        /// The root view that matches the screen's state: FOV, the rig detail, or the overview.
        /// </summary>
        public static bool TrySyncRootDetailViewFromLegacyState(
            bool fovVisible,
            string state,
            string detailKey,
            string detailLabel,
            Action<EvlerenUiViewId> syncRootView,
            out EvlerenUiViewId viewId,
            out string outcome)
        {
            // A visible FOV wins over the state. "Detail" or "Scoped" gives Rig, and anything
            // else, null included, gives RigOverview.
            viewId = fovVisible ? EvlerenUiViewId.RigFov
                : IsDetailState(state) ? EvlerenUiViewId.Rig : EvlerenUiViewId.RigOverview;
            syncRootView?.Invoke(viewId);
            // Only a Rig view gets its title in the outcome, using the label or the key when the
            // label is blank, for example "Rig: Front Left".
            outcome = viewId + (viewId == EvlerenUiViewId.Rig ? ": " + (string.IsNullOrWhiteSpace(detailLabel) ? detailKey : detailLabel) : string.Empty);
            return true;
        }

        public static bool TrySyncVisibleDetailOwnershipFromLegacyState(
            EvlerenRigDetailControl detailControl,
            object dataContext,
            EvlerenUiHostProfile profile,
            bool fovVisible,
            string state,
            string detailKey,
            string detailLabel,
            out bool owned,
            out string outcome)
        {
            // The control owns the view only when it exists, the FOV is hidden and the state is a
            // detail state.
            owned = detailControl != null && !fovVisible && IsDetailState(state);
            if (detailControl == null)
            {
                outcome = "no detail control";
                return false;
            }

            // The data context is updated even when the control does not own the view.
            detailControl.DataContext = dataContext;
            if (owned)
                detailControl.ShowDetail(string.IsNullOrWhiteSpace(detailLabel) ? detailKey : detailLabel);
            else
                detailControl.ClearDetail();
            // When owned, the outcome reports the control's DetailTitle.
            outcome = owned ? detailControl.DetailTitle : "not in detail";
            return true;
        }

        public static bool TryClearVisibleDetailOwnership(EvlerenRigDetailControl detailControl, out string outcome)
        {
            outcome = detailControl == null ? "no detail control" : "cleared";
            // Clears the control when present; the return tells whether there was one.
            detailControl?.ClearDetail();
            return detailControl != null;
        }

        // ---------------------------------------------------------------- premium toast

        public static bool TryHandleVisiblePremiumToastHeaderMouseLeftButtonDown(MouseButtonEventArgs e, Action toggleExpanded, out string outcome)
        {
            // The toggle always runs, and the press is marked handled so it stops routing further.
            toggleExpanded?.Invoke();
            if (e != null)
                e.Handled = true;
            outcome = "toggled";
            return true;
        }

        /// <summary>
        /// Flips the expanded state and brings the toast to the front.
        /// </summary>
        public static bool TryToggleVisiblePremiumToastExpanded(UIElement expandedPanel, Action<bool> setLayerPreference, Action<bool> setExpanded, out string outcome)
        {
            // Expands when the panel is missing or not Visible, whether Hidden or Collapsed. The
            // toast is moved to the front before the expanded state is set.
            bool expand = expandedPanel == null || expandedPanel.Visibility != Visibility.Visible;
            setLayerPreference?.Invoke(true);
            setExpanded?.Invoke(expand);
            outcome = expand ? "expanded" : "collapsed";
            return true;
        }

        public static bool TrySetVisiblePremiumToastExpanded(UIElement expandedPanel, ContentControl collapseButton, bool expanded, out string outcome)
        {
            // The collapse button shows a dash while expanded and "+" while collapsed. The return
            // is true only when there is a panel.
            if (expandedPanel != null)
                expandedPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            if (collapseButton != null)
                collapseButton.Content = expanded ? "\u2013" : "+";
            outcome = expanded ? "expanded" : "collapsed";
            return expandedPanel != null;
        }

        /// <summary>
        /// Puts the toast or the handle panel on top: the toast at its front or back Z index and the
        /// panel at its back or front one.
        /// </summary>
        public static bool TryApplyVisiblePremiumToastLayerPreference(
            UIElement toast,
            UIElement handlePanel,
            bool premiumInFront,
            int toastFrontZIndex,
            int toastBackZIndex,
            int panelBackZIndex,
            int panelFrontZIndex,
            out string outcome)
        {
            // For example, with premiumInFront true the toast gets toastFrontZIndex and the panel
            // gets panelBackZIndex. With false, the two are swapped to their other indices.
            if (toast != null)
                Panel.SetZIndex(toast, premiumInFront ? toastFrontZIndex : toastBackZIndex);
            if (handlePanel != null)
                Panel.SetZIndex(handlePanel, premiumInFront ? panelBackZIndex : panelFrontZIndex);
            outcome = premiumInFront ? "toast in front" : "panel in front";
            // The return is true when at least one of the two elements was present.
            return toast != null || handlePanel != null;
        }

        public static bool TryApplyVisibleChromePointerLayerPreference(bool premiumInFront, Action<bool> setLayerPreference, out string outcome)
        {
            // Only passes the preference on; the return tells whether there was a setter to take
            // it.
            setLayerPreference?.Invoke(premiumInFront);
            outcome = premiumInFront ? "toast in front" : "panel in front";
            return setLayerPreference != null;
        }

        // ---------------------------------------------------------------- helpers

        private static void Navigate(
            string navigationKey,
            string label,
            bool wasInTuningView,
            Action<string> updateSelection,
            Action<string> configureInspector,
            Action<string, string> updateDetailMasks,
            Action<string, string> setCurrentDetail,
            Action<bool, string, string> applyNavigationState,
            Action clearHandlePanel,
            Action updateNavigationHint,
            Action<string> showTuningOverlay)
        {
            // The selection and inspector are set first, then the masks and current detail with
            // the label, then the navigation state. The handle panel and hint are cleared next,
            // and the overlay comes last so it opens on state that is already applied.
            updateSelection?.Invoke(navigationKey);
            configureInspector?.Invoke(navigationKey);
            updateDetailMasks?.Invoke(navigationKey, label);
            setCurrentDetail?.Invoke(navigationKey, label);
            applyNavigationState?.Invoke(wasInTuningView, navigationKey, label);
            clearHandlePanel?.Invoke();
            updateNavigationHint?.Invoke();
            showTuningOverlay?.Invoke(wasInTuningView ? "scope" : "detail");
        }

        private static bool IsDetailState(string state)
        {
            // Matching ignores case; null or any other text is not a detail state.
            return string.Equals(state, "Detail", StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "Scoped", StringComparison.OrdinalIgnoreCase);
        }

        private static void HideImmediate(FrameworkElement overlay, ScaleTransform scale, TranslateTransform translate)
        {
            // Running animations are removed first, because an active animation would override the
            // local values set next.
            overlay.BeginAnimation(UIElement.OpacityProperty, null);
            overlay.Opacity = 0.0;
            overlay.Visibility = Visibility.Collapsed;
            if (scale != null)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // The scale is reset to 1 and the slide to 0, so the next show starts from a clean
                // transform.
                scale.ScaleX = 1.0;
                scale.ScaleY = 1.0;
            }

            if (translate != null)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.X = 0.0;
            }
        }

        /// <summary>
        /// "title ::: effects" tool tips name the zone by their title.
        /// </summary>
        private static string LabelFromToolTip(string toolTip, string fallback)
        {
            // The split is at the first ":::". For example, "Rear Left ::: effects" gives "Rear
            // Left", while ":::x" leaves an empty title and gives the fallback.
            string text = (toolTip ?? string.Empty).Trim();
            int split = text.IndexOf(":::", StringComparison.Ordinal);
            if (split >= 0)
                text = text.Substring(0, split).Trim();
            return text.Length > 0 ? text : fallback;
        }

        private static string ZoneIdFromKey(string key)
        {
            string k = (key ?? string.Empty).Trim();
            // The "RigSetupZone:" prefix is stripped, then "RigZone:", both ignoring case. A key
            // that is empty after stripping resolves to no zone.
            if (k.StartsWith("RigSetupZone:", StringComparison.OrdinalIgnoreCase))
                k = k.Substring("RigSetupZone:".Length).Trim();
            if (k.StartsWith("RigZone:", StringComparison.OrdinalIgnoreCase))
                k = k.Substring("RigZone:".Length).Trim();
            if (k.Length == 0)
                return string.Empty;
            // A known id is returned in the catalog's own spelling, found by a case-insensitive
            // match, so callers get one form however the key was cased.
            if (RigSetupZoneCatalog.IsKnownZoneId(k))
                return RigSetupZoneCatalog.GetAllZoneIds().First(id => id.Equals(k, StringComparison.OrdinalIgnoreCase));

            // The key is lowered and "goldtop", "goldside" and "output" are removed wherever they
            // appear. For example, "OutputFrontLeft" becomes "frontleft", which gives
            // "4Corner.FL". An unmatched key gives an empty string.
            string lower = k.ToLowerInvariant().Replace("goldtop", string.Empty).Replace("goldside", string.Empty).Replace("output", string.Empty);
            switch (lower)
            {
                case "frontleft": return "4Corner.FL";
                case "frontright": return "4Corner.FR";
                case "rearleft": return "4Corner.RL";
                case "rearright": return "4Corner.RR";
                case "seatpadleft": return "SeatBottom.Side.Left";
                case "seatpadright": return "SeatBottom.Side.Right";
                case "backrestpadleft": return "Backrest.Side.Left";
                case "backrestpadright": return "Backrest.Side.Right";
                case "pedalplatefront":
                case "pedalplaterear":
                case "pedalupper":
                case "pedalmiddle":
                case "pedallower":
                    return "PedalPlate";
                case "seatside":
                case "underseat":
                case "seatbasedot":
                    return "SeatBottom.Center";
                case "backrest":
                    return "Backrest.Center";
                default:
                    return string.Empty;
            }
        }

        private static string CornerWords(string corner)
        {
            // The code is upper-cased before matching. Any code other than FL, FR or RL gives
            // "RearRight".
            switch (corner.ToUpperInvariant())
            {
                case "FL": return "FrontLeft";
                case "FR": return "FrontRight";
                case "RL": return "RearLeft";
                default: return "RearRight";
            }
        }

        private static double Size(double set, double actual, double fallback)
        {
            // A set size that is not NaN and above 0 wins. Otherwise the actual size is used when
            // positive, and the fallback when not. For example, set NaN with actual 0 gives the
            // fallback.
            if (!double.IsNaN(set) && set > 0)
                return set;
            return actual > 0 ? actual : fallback;
        }
    }
}
