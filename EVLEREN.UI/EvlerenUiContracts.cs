using System;
using System.Collections.Generic;
using System.Windows;
using EVLEREN.Core.Setup;

namespace EVLEREN.UI
{
    /// <summary>
    /// The views a shared EVLEREN UI root can show.
    /// </summary>
    public enum EvlerenUiViewId
    {
        Cockpit,
        Rig,
        RigOverview,
        RigFov
    }

    /// <summary>
    /// What a shared view asks its host to do.
    /// </summary>
    public enum EvlerenUiHostCommand
    {
        ShowFov,
        ComputeFov,
        DetectAspect,
        OpenFovMap,
        ReloadFovMap,
        NotifySettingsChanged
    }

    /// <summary>
    /// A zone click, right-click or hover on a rig overview. Handlers may mark it handled and set the
    /// hint the overview then shows next to the pointer.
    /// </summary>
    public sealed class RigZoneInteractionEventArgs : EventArgs
    {
        public RigZoneInteractionEventArgs(RigSetupZoneDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public RigSetupZoneDescriptor Descriptor { get; }

        public string ZoneId => Descriptor == null ? string.Empty : Descriptor.ZoneId;

        public bool Handled { get; set; }

        public string HintText { get; set; }
    }

    public sealed class EvlerenUiViewRequestEventArgs : EventArgs
    {
        public EvlerenUiViewRequestEventArgs(EvlerenUiViewId requestedView)
        {
            RequestedView = requestedView;
        }

        public EvlerenUiViewId RequestedView { get; }

        public bool Handled { get; set; }
    }

    public sealed class EvlerenUiViewDescriptor
    {
        public EvlerenUiViewDescriptor(EvlerenUiViewId viewId)
        {
            ViewId = viewId;
        }

        public EvlerenUiViewId ViewId { get; }
    }

    public sealed class EvlerenUiViewChangedEventArgs : EventArgs
    {
        public EvlerenUiViewChangedEventArgs(EvlerenUiViewId previousView, EvlerenUiViewId currentView)
        {
            PreviousView = new EvlerenUiViewDescriptor(previousView);
            CurrentView = new EvlerenUiViewDescriptor(currentView);
        }

        public EvlerenUiViewDescriptor PreviousView { get; }

        public EvlerenUiViewDescriptor CurrentView { get; }
    }

    public sealed class EvlerenUiHostCommandRequestedEventArgs : EventArgs
    {
        public EvlerenUiHostCommandRequestedEventArgs(EvlerenUiHostCommand command)
        {
            Command = command;
        }

        public EvlerenUiHostCommand Command { get; }

        /// <summary>
        /// Set by the host: empty when the command ran, otherwise what went wrong.
        /// </summary>
        public string ResultMessage { get; set; }
    }

    /// <summary>
    /// Which shared views a host shows through shared controls and which it still draws itself.
    /// </summary>
    public sealed class EvlerenUiHostProfile
    {
        internal EvlerenUiHostProfile(string hostName, EvlerenUiViewId[] sharedViews, EvlerenUiViewId[] placeholderViews)
        {
            HostName = hostName;
            SharedControlViews = sharedViews;
            PlaceholderViews = placeholderViews;
        }

        public string HostName { get; }

        public IList<EvlerenUiViewId> SharedControlViews { get; }

        public IList<EvlerenUiViewId> PlaceholderViews { get; }

        public override string ToString()
        {
            return HostName;
        }
    }

    public static class EvlerenUiHostProfiles
    {
        public static EvlerenUiHostProfile SimHubPluginFull()
        {
            return new EvlerenUiHostProfile(
                "SimHubPluginFull",
                new[] { EvlerenUiViewId.RigOverview, EvlerenUiViewId.RigFov, EvlerenUiViewId.Rig },
                new[] { EvlerenUiViewId.Cockpit });
        }

        public static EvlerenUiHostProfile SetupAssistant()
        {
            return new EvlerenUiHostProfile(
                "SetupAssistant",
                new[] { EvlerenUiViewId.RigOverview },
                new[] { EvlerenUiViewId.Cockpit, EvlerenUiViewId.Rig, EvlerenUiViewId.RigFov });
        }

        public static EvlerenUiHostProfile StandaloneFull()
        {
            return new EvlerenUiHostProfile(
                "StandaloneFull",
                new[] { EvlerenUiViewId.Cockpit, EvlerenUiViewId.Rig, EvlerenUiViewId.RigOverview, EvlerenUiViewId.RigFov },
                new EvlerenUiViewId[0]);
        }
    }
}
