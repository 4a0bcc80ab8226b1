/*
 * Static helpers that a host calls around a shared root: they defer a warm-up until after load,
 * lay the surface out, and run the install steps while collecting their errors. They also
 * subscribe the host's handlers to the root's events, route each host command the root raises to
 * the matching host delegate, and move the root's active view. The rest build plain-text reports
 * from a host profile, and they accept a null profile or root type.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace EVLEREN.UI
{
    /// <summary>
    /// How a host carries a shared UI root: warm-up after load, event wiring, host commands, view
    /// sync, and read-only descriptions of what a host profile owns. Each Try method reports
    /// failure through its result and message instead of throwing.
    /// </summary>
    public static class EvlerenUiRootCarrierAdapter
    {
        /// <summary>
        /// Runs the warm-up once, at idle priority after the host has loaded.
        /// </summary>
        public static bool TryScheduleRootPostLoadWarmup(FrameworkElement host, Func<bool> isStarted, Action markStarted, Action warmup, out string errorMessage)
        {
            // The out value is set first because every return path, including the catch, must
            // leave it assigned.
            errorMessage = string.Empty;
            try
            {
                if (host == null || warmup == null)
                {
                    errorMessage = "No host or warm-up step.";
                    return false;
                }

                // The once-only guard is the caller's flag: with a null isStarted, every call
                // schedules another warm-up.
                if (isStarted != null && isStarted())
                    return true;
                markStarted?.Invoke();

                // This only queues the warm-up on the host's dispatcher at idle priority, so it
                // runs after pending layout and render work, not inside this call.
                Action schedule = () => host.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, warmup);
                if (host.IsLoaded)
                {
                    schedule();
                }
                else
                {
                    // It starts as null so the lambda can refer to itself and unsubscribe, because
                    // Loaded fires again whenever the element re-enters the tree.
                    RoutedEventHandler onLoaded = null;
                    onLoaded = (s, e) =>
                    {
                        host.Loaded -= onLoaded;
                        schedule();
                    };
                    host.Loaded += onLoaded;
                }

                // True means scheduled or already started. An exception thrown later by the
                // warm-up itself surfaces on the dispatcher, not here.
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public static bool TryWarmPluginRootSurface(EvlerenUiRootControlBase root, Action afterSurfaceWarm, out bool surfaceWarmed, out string errorMessage)
        {
            surfaceWarmed = false;
            errorMessage = string.Empty;
            try
            {
                if (root == null)
                {
                    errorMessage = "No shared root.";
                    return false;
                }

                root.WarmSurface();
                // This is read back from the root rather than assumed. If afterSurfaceWarm then
                // throws, it stays true while the method returns false.
                surfaceWarmed = root.IsSurfaceWarm;
                afterSurfaceWarm?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs every step in order; a failing step is reported and does not stop the ones after it.
        /// </summary>
        public static bool TryRunRootPostSurfaceInstallSteps(Action eventBridge, Action overview, Action fovHandoff, Action detail, out string errorMessage)
        {
            var errors = new StringBuilder();
            // The order is fixed: event bridge, overview, FOV hand-off, then detail. Null steps
            // are skipped.
            foreach (Action step in new[] { eventBridge, overview, fovHandoff, detail })
            {
                try
                {
                    step?.Invoke();
                }
                catch (Exception ex)
                {
                    errors.AppendLine(ex.Message);
                }
            }

            // Messages are joined one per line and the trailing newline is trimmed; for example,
            // "A" and "B" from two failing steps give "A", a newline, then "B", and the method
            // returns false.
            errorMessage = errors.ToString().Trim();
            return errorMessage.Length == 0;
        }

        public static bool TryAttachRootEventHandlers(
            EvlerenUiRootControlBase root,
            EventHandler<RigZoneInteractionEventArgs> rigZoneClicked,
            EventHandler<RigZoneInteractionEventArgs> rigZoneRightClicked,
            EventHandler<EvlerenUiViewChangedEventArgs> activeViewChanged,
            EventHandler<EvlerenUiHostCommandRequestedEventArgs> hostCommandRequested,
            out string errorMessage)
        {
            errorMessage = string.Empty;
            if (root == null)
            {
                errorMessage = "No shared root.";
                return false;
            }

            // A null handler leaves its event unchanged. Calling this twice subscribes twice, so
            // each handler then runs twice per event.
            root.RigZoneClicked += rigZoneClicked;
            root.RigZoneRightClicked += rigZoneRightClicked;
            root.ActiveViewChanged += activeViewChanged;
            root.HostCommandRequested += hostCommandRequested;
            return true;
        }

        public static bool TryHandleRootHostCommand(
            EvlerenUiHostCommandRequestedEventArgs e,
            Action showFov,
            Action computeFov,
            Action detectAspect,
            Action openFovMap,
            Action reloadFovMap,
            Action notifySettingsChanged,
            out string errorMessage)
        {
            errorMessage = string.Empty;
            if (e == null)
            {
                errorMessage = "No command.";
                return false;
            }

            Action action;
            switch (e.Command)
            {
                case EvlerenUiHostCommand.ShowFov: action = showFov; break;
                case EvlerenUiHostCommand.ComputeFov: action = computeFov; break;
                case EvlerenUiHostCommand.DetectAspect: action = detectAspect; break;
                case EvlerenUiHostCommand.OpenFovMap: action = openFovMap; break;
                case EvlerenUiHostCommand.ReloadFovMap: action = reloadFovMap; break;
                // The default branch serves NotifySettingsChanged and also any out-of-range value
                // cast to the enum.
                default: action = notifySettingsChanged; break;
            }

            if (action == null)
            {
                errorMessage = "The host does not handle " + e.Command + ".";
                // The message is also written into the event args, so RaiseHostCommand on the root
                // returns it to the view that asked.
                e.ResultMessage = errorMessage;
                return false;
            }

            // An exception from the host's action propagates, and ResultMessage is then left
            // unset.
            action();
            e.ResultMessage = string.Empty;
            return true;
        }

        public static bool TrySyncRootActiveView(EvlerenUiRootControlBase root, EvlerenUiViewId viewId, out string errorMessage)
        {
            errorMessage = root == null ? "No shared root." : string.Empty;
            // Unlike navigation, this raises neither ActiveViewChanged nor ShowFov; it only
            // records the view and toggles the overview's FOV mode.
            root?.SyncActiveView(viewId);
            return root != null;
        }

        public static bool TryRequestRootNavigateToView(EvlerenUiRootControlBase root, EvlerenUiViewId viewId, out string errorMessage)
        {
            errorMessage = root == null ? "No shared root." : string.Empty;
            // NavigateTo in the root always returns true, so the result is just whether a root was
            // given. Navigating to RigFov raises ShowFov through HostCommandRequested.
            return root != null && root.NavigateTo(viewId);
        }

        public static string DescribeRootContract(Type rootType, EvlerenUiHostProfile profile)
        {
            if (rootType == null || profile == null)
                return "No root contract.";
            // Reflection lists every public event, including those inherited from UserControl, and
            // ordinal sorting keeps the text stable between runs.
            string events = string.Join(", ", rootType.GetEvents().Select(ev => ev.Name).OrderBy(n => n, StringComparer.Ordinal));
            return rootType.FullName + " hosted as " + profile.HostName + "; events: " + events + ".";
        }

        public static string DescribeOwnershipReport(EvlerenUiHostProfile profile)
        {
            if (profile == null)
                return "No host profile.";
            // For example, the SetupAssistant profile gives "SetupAssistant: shared controls own
            // RigOverview; the host still draws Cockpit, Rig, RigFov."
            return profile.HostName + ": shared controls own " + DescribeSharedControlViews(profile)
                + "; the host still draws " + DescribePlaceholderViews(profile) + ".";
        }

        public static string DescribePlaceholderViews(EvlerenUiHostProfile profile)
        {
            return DescribeViews(profile == null ? null : profile.PlaceholderViews.ToArray());
        }

        public static string DescribeSharedControlViews(EvlerenUiHostProfile profile)
        {
            return DescribeViews(profile == null ? null : profile.SharedControlViews.ToArray());
        }

        public static string DescribeConsumptionReport(EvlerenUiHostProfile profile, bool sharedRootVisible, string hostSurface)
        {
            if (profile == null)
                return "No host profile.";
            // A null surface shows as empty parentheses, e.g. "SetupAssistant (): shared root
            // hidden; consumes RigOverview."
            return profile.HostName + " (" + (hostSurface ?? string.Empty) + "): shared root "
                + (sharedRootVisible ? "visible" : "hidden") + "; consumes " + DescribeSharedControlViews(profile) + ".";
        }

        public static string DescribeRemainingConsumptionMigration(EvlerenUiHostProfile profile, bool sharedRootVisible, string hostSurface)
        {
            if (profile == null)
                return "No host profile.";
            string remaining = DescribePlaceholderViews(profile);
            // The extra clause appears only while the root is hidden. StandaloneFull, hidden, with
            // surface "window" gives "StandaloneFull (window): still host-drawn: none; the shared
            // root itself is still to be shown."
            string root = sharedRootVisible ? string.Empty : "; the shared root itself is still to be shown";
            return profile.HostName + " (" + (hostSurface ?? string.Empty) + "): still host-drawn: " + remaining + root + ".";
        }

        private static string DescribeViews(EvlerenUiViewId[] views)
        {
            // Names keep the profile's order. Both a null and an empty list give "none".
            return views == null || views.Length == 0 ? "none" : string.Join(", ", views.Select(v => v.ToString()));
        }
    }
}
