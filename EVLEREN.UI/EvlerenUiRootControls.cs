using System;
using System.Windows.Controls;

namespace EVLEREN.UI
{
    /// <summary>
    /// A shared UI root: hosts the rig overview, keeps the active view and passes the overview's zone
    /// events and the views' host commands on to the host.
    /// </summary>
    public abstract class EvlerenUiRootControlBase : UserControl
    {
        private EvlerenUiViewId _activeView = EvlerenUiViewId.Cockpit;

        protected EvlerenUiRootControlBase(EvlerenUiHostProfile profile)
        {
            Profile = profile;
            RigOverviewControl = new EvlerenRigOverviewControl(profile.SharedControlViews.Contains(EvlerenUiViewId.RigFov));
            RigOverviewControl.RigZoneClicked += (s, e) => RigZoneClicked?.Invoke(this, e);
            RigOverviewControl.RigZoneRightClicked += (s, e) => RigZoneRightClicked?.Invoke(this, e);
            RigOverviewControl.ViewRequested += (s, e) => NavigateTo(e.RequestedView);
            Content = RigOverviewControl;
        }

        public event EventHandler<RigZoneInteractionEventArgs> RigZoneClicked;

        public event EventHandler<RigZoneInteractionEventArgs> RigZoneRightClicked;

        public event EventHandler<EvlerenUiViewChangedEventArgs> ActiveViewChanged;

        public event EventHandler<EvlerenUiHostCommandRequestedEventArgs> HostCommandRequested;

        public EvlerenUiHostProfile Profile { get; }

        public EvlerenRigOverviewControl RigOverviewControl { get; }

        public EvlerenUiViewId ActiveView => _activeView;

        public bool IsSurfaceWarm { get; private set; }

        /// <summary>
        /// Lays the root out once so its first real showing does not pay for it.
        /// </summary>
        public void WarmSurface()
        {
            ApplyTemplate();
            Measure(new System.Windows.Size(EvlerenRigOverviewControl.DesignWidth, EvlerenRigOverviewControl.DesignHeight));
            IsSurfaceWarm = true;
        }

        /// <summary>
        /// Records the host's current view without asking the host to navigate.
        /// </summary>
        public void SyncActiveView(EvlerenUiViewId viewId)
        {
            _activeView = viewId;
            RigOverviewControl.SetFovMode(viewId == EvlerenUiViewId.RigFov);
        }

        /// <summary>
        /// Switches to a view and tells the host. The FOV view also asks the host to show it.
        /// </summary>
        public bool NavigateTo(EvlerenUiViewId viewId)
        {
            EvlerenUiViewId previous = _activeView;
            SyncActiveView(viewId);
            if (viewId == EvlerenUiViewId.RigFov)
                RaiseHostCommand(EvlerenUiHostCommand.ShowFov);
            if (previous != viewId)
                ActiveViewChanged?.Invoke(this, new EvlerenUiViewChangedEventArgs(previous, viewId));
            return true;
        }

        public string RaiseHostCommand(EvlerenUiHostCommand command)
        {
            var args = new EvlerenUiHostCommandRequestedEventArgs(command);
            HostCommandRequested?.Invoke(this, args);
            return args.ResultMessage;
        }
    }

    /// <summary>
    /// Shared root as the SimHub plugin's settings screen hosts it.
    /// </summary>
    public class EvlerenPluginUiRootControl : EvlerenUiRootControlBase
    {
        public EvlerenPluginUiRootControl()
            : base(EvlerenUiHostProfiles.SimHubPluginFull())
        {
        }
    }

    /// <summary>
    /// Shared root as the Setup Assistant window hosts it: the rig overview with the zones to map.
    /// </summary>
    public class EvlerenSetupAssistantUiRootControl : EvlerenUiRootControlBase
    {
        public EvlerenSetupAssistantUiRootControl()
            : base(EvlerenUiHostProfiles.SetupAssistant())
        {
        }
    }

    /// <summary>
    /// Shared root for a standalone carrier that no program hosts yet.
    /// </summary>
    public class EvlerenStandaloneUiRootControl : EvlerenUiRootControlBase
    {
        public EvlerenStandaloneUiRootControl()
            : base(EvlerenUiHostProfiles.StandaloneFull())
        {
        }
    }
}
