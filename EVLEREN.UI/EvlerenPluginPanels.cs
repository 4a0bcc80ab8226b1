/*
 * Builds WPF plugin panels in code rather than XAML and exposes user actions as events.
 * EvlerenPanelParts makes the shared labels, toggles, sliders and text boxes. Each control then
 * composes these parts and forwards button clicks to its own public events, usually keeping the
 * original sender. All bindings use property paths only and none of these controls sets a
 * DataContext, so the paths resolve against whatever DataContext the host gives them. The host
 * also decides what each event does, and it drives the expand/collapse and placement through the
 * elements that some controls expose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace EVLEREN.UI
{
    /// <summary>
    /// Builds the small pieces the plugin panels share: bound labels, toggles, sliders and buttons.
    /// </summary>
    internal static class EvlerenPanelParts
    {
        /// <summary>
        /// Gives every button the same margin and padding. A null click handler is skipped, so the
        /// button can be wired later.
        /// </summary>
        internal static Button Button(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 3, 10, 3) };
            if (click != null)
                button.Click += click;
            return button;
        }

        /// <summary>
        /// One-way binding, so the text only displays the source value and never writes it back.
        /// Wrapping lets long status messages grow downward instead of widening the panel.
        /// </summary>
        internal static TextBlock BoundText(string path, double size = 12)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(0, 0, 0, 4) };
            text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            return text;
        }

        /// <summary>
        /// Two-way binding writes IsChecked to the source as soon as it changes. Click is raised
        /// only by user interaction, not when the source updates the box, so changed reports user
        /// edits only.
        /// </summary>
        internal static CheckBox BoundToggle(string text, string path, RoutedEventHandler changed)
        {
            var box = new CheckBox { Content = text, Margin = new Thickness(0, 0, 0, 4) };
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            box.Click += changed;
            return box;
        }

        /// <summary>
        /// Label, live value and slider in one row. The slider writes to the source continuously
        /// while it moves, but changed fires only when a thumb drag ends, with the slider as
        /// sender. A change made without dragging the thumb therefore updates the source without
        /// raising changed.
        /// </summary>
        internal static DockPanel BoundSlider(string text, string path, double minimum, double maximum, RoutedEventHandler changed)
        {
            var label = new TextBlock { Text = text, Width = 190, VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { Width = 50, VerticalAlignment = VerticalAlignment.Center };
            // Shows the bound value with two decimals. For example, 0.5 is displayed as 0.50.
            value.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, StringFormat = "0.00" });
            var slider = new Slider { Minimum = minimum, Maximum = maximum, VerticalAlignment = VerticalAlignment.Center };
            slider.SetBinding(RangeBase.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((s, e) => changed?.Invoke(slider, new RoutedEventArgs())));
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(label);
            row.Children.Add(value);
            // The slider is added last, so the DockPanel's default last-child fill stretches it
            // between the docked label and value.
            row.Children.Add(slider);
            return row;
        }

        /// <summary>
        /// The source is updated only when focus leaves the box, and changed is raised on that same
        /// LostFocus. Partial typing is therefore neither stored nor reported.
        /// </summary>
        internal static DockPanel BoundTextBox(string text, string path, RoutedEventHandler changed)
        {
            var label = new TextBlock { Text = text, Width = 190, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            box.LostFocus += changed;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            // Added last, so the box fills the width left of the 190-wide label.
            row.Children.Add(box);
            return row;
        }
    }

    /// <summary>
    /// The header strip of the plugin screen: release notes, game profile resets and the licence key.
    /// </summary>
    public class EvlerenPluginHeaderStripControl : Border
    {
        /// <summary>
        /// Lays out one wrapping row of actions and the licence key box, with the bound licence
        /// status text below it. Each button raises the matching event with the button as sender.
        /// </summary>
        public EvlerenPluginHeaderStripControl()
        {
            Padding = new Thickness(0, 4, 0, 4);
            var row = new WrapPanel();
            row.Children.Add(EvlerenPanelParts.Button("Release notes", (s, e) => ReleaseNotesClicked?.Invoke(s, e)));
            row.Children.Add(EvlerenPanelParts.Button("Reset this game", (s, e) => ResetCurrentGameClicked?.Invoke(s, e)));
            row.Children.Add(EvlerenPanelParts.Button("Reset all games", (s, e) => ResetAllGamesClicked?.Invoke(s, e)));
            row.Children.Add(new TextBlock { Text = "License key:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 6) });
            var key = new TextBox { Width = 260, Margin = new Thickness(0, 0, 6, 6) };
            // The key is pushed to LicenseKey only when the box loses focus, not on every
            // keystroke.
            key.SetBinding(TextBox.TextProperty, new Binding("LicenseKey") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            row.Children.Add(key);
            var validate = EvlerenPanelParts.Button("Validate", (s, e) => ValidateLicenseClicked?.Invoke(s, e));
            // Validate is enabled only while CanValidateLicense is true.
            validate.SetBinding(UIElement.IsEnabledProperty, new Binding("CanValidateLicense") { Mode = BindingMode.OneWay });
            row.Children.Add(validate);
            row.Children.Add(EvlerenPanelParts.Button("Get a license", (s, e) => GetLicenseClicked?.Invoke(s, e)));
            var stack = new StackPanel();
            stack.Children.Add(row);
            stack.Children.Add(EvlerenPanelParts.BoundText("LicenseStatusText"));
            Child = stack;
        }

        public event RoutedEventHandler ReleaseNotesClicked;

        public event RoutedEventHandler ResetCurrentGameClicked;

        public event RoutedEventHandler ResetAllGamesClicked;

        public event RoutedEventHandler ValidateLicenseClicked;

        public event RoutedEventHandler GetLicenseClicked;
    }

    /// <summary>
    /// The side pads of seat and backrest, drawn on the rig overview's coordinates. Each pad is a
    /// button whose Tag names the pad; a click is passed on with that button as sender.
    /// </summary>
    public class EvlerenRigAdditionalShakerZonesControl : Canvas
    {
        /// <summary>
        /// Each row holds the Tag name, tooltip, and Canvas left and top. The coordinates are
        /// unboxed with a double cast, so they must stay double literals such as 1100.0.
        /// </summary>
        private static readonly object[][] Pads =
        {
            new object[] { "GoldSideBackrestPadUpper", "Backrest pad upper", 1100.0, 250.0 },
            new object[] { "GoldSideBackrestPadMiddle", "Backrest pad middle", 1100.0, 300.0 },
            new object[] { "GoldSideBackrestPadLower", "Backrest pad lower", 1100.0, 350.0 },
            new object[] { "GoldSideSeatPadFront", "Seat pad front", 1040.0, 420.0 },
            new object[] { "GoldSideSeatPadRear", "Seat pad rear", 1100.0, 420.0 },
        };

        public EvlerenRigAdditionalShakerZonesControl()
        {
            foreach (object[] pad in Pads)
            {
                // The Tag carries the pad name, so a RigZoneClicked handler can tell the pads
                // apart by reading it from the sender.
                var button = new Button
                {
                    Tag = pad[0],
                    ToolTip = pad[1],
                    Width = 34,
                    Height = 34,
                    Background = new SolidColorBrush(Color.FromRgb(0xC8, 0x9B, 0x2C)),
                };
                SetLeft(button, (double)pad[2]);
                SetTop(button, (double)pad[3]);
                button.Click += (s, e) => RigZoneClicked?.Invoke(s, e);
                Children.Add(button);
            }
        }

        public event RoutedEventHandler RigZoneClicked;
    }

    /// <summary>
    /// The L/R pair shown next to a side pad. The host places and labels the two choices; a click is
    /// passed on with the chosen button as sender.
    /// </summary>
    public class EvlerenRigOverviewSideChooserControl : Canvas
    {
        /// <summary>
        /// Both buttons are added without Canvas coordinates and share one event. A handler tells
        /// them apart by comparing the sender with ChoiceLeft or ChoiceRight, which are exposed so
        /// the host can position and relabel them.
        /// </summary>
        public EvlerenRigOverviewSideChooserControl()
        {
            ChoiceLeft = new Button { Content = "L" };
            ChoiceRight = new Button { Content = "R" };
            ChoiceLeft.Click += (s, e) => SideChoiceClicked?.Invoke(s, e);
            ChoiceRight.Click += (s, e) => SideChoiceClicked?.Invoke(s, e);
            Children.Add(ChoiceLeft);
            Children.Add(ChoiceRight);
        }

        public event RoutedEventHandler SideChoiceClicked;

        public Button ChoiceLeft { get; }

        public Button ChoiceRight { get; }
    }

    /// <summary>
    /// A button that raises a named event: the FOV camera, the FOV back button and the tuning
    /// navigation arrows.
    /// </summary>
    public class EvlerenRigFovCameraButtonControl : Button
    {
        /// <summary>
        /// Re-raises Click as Clicked with the same sender and args.
        /// </summary>
        public EvlerenRigFovCameraButtonControl()
        {
            Content = "FOV";
            Click += (s, e) => Clicked?.Invoke(s, e);
        }

        public event RoutedEventHandler Clicked;
    }

    public class EvlerenRigFovBackButtonControl : Button
    {
        /// <summary>
        /// Re-raises Click as BackClicked, keeping the sender.
        /// </summary>
        public EvlerenRigFovBackButtonControl()
        {
            Content = "Back";
            Click += (s, e) => BackClicked?.Invoke(s, e);
        }

        public event RoutedEventHandler BackClicked;
    }

    public class EvlerenRigFovMapButtonsControl : StackPanel
    {
        /// <summary>
        /// Two buttons in a horizontal row, each forwarding its click to its own event.
        /// </summary>
        public EvlerenRigFovMapButtonsControl()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(EvlerenPanelParts.Button("Open game FOV map", (s, e) => OpenMapClicked?.Invoke(s, e)));
            Children.Add(EvlerenPanelParts.Button("Reload map", (s, e) => ReloadMapClicked?.Invoke(s, e)));
        }

        public event RoutedEventHandler OpenMapClicked;

        public event RoutedEventHandler ReloadMapClicked;
    }

    public class EvlerenRigTuningNavControl : StackPanel
    {
        /// <summary>
        /// Back and Forward buttons in a horizontal row, each forwarding its click to its own
        /// event.
        /// </summary>
        public EvlerenRigTuningNavControl()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(EvlerenPanelParts.Button("\u25C0 Back", (s, e) => BackClicked?.Invoke(s, e)));
            Children.Add(EvlerenPanelParts.Button("Forward \u25B6", (s, e) => ForwardClicked?.Invoke(s, e)));
        }

        public event RoutedEventHandler BackClicked;

        public event RoutedEventHandler ForwardClicked;
    }

    /// <summary>
    /// The global gain slider (bound to GlobalGain) with the Setup Assistant button and, in dev mode,
    /// the live ShakeIt probe button.
    /// </summary>
    public class EvlerenRigViewGlobalGainRailControl : Border
    {
        /// <summary>
        /// The slider's 0 to 2 range is written straight into GlobalGain through the two-way
        /// binding. No change event is raised, so the source setter is where a new gain takes
        /// effect.
        /// </summary>
        public EvlerenRigViewGlobalGainRailControl()
        {
            Padding = new Thickness(6);
            // GlobalGainSlider is exposed so the host can reach the slider directly, beyond the
            // binding.
            GlobalGainSlider = new Slider { Minimum = 0.0, Maximum = 2.0, Width = 160, VerticalAlignment = VerticalAlignment.Center };
            GlobalGainSlider.SetBinding(RangeBase.ValueProperty, new Binding("GlobalGain") { Mode = BindingMode.TwoWay });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = "Global gain", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(GlobalGainSlider);
            // Unlike most events in this file, both events here pass the rail itself as sender
            // with EventArgs.Empty, not the clicked button.
            row.Children.Add(EvlerenPanelParts.Button("Setup Assistant", (s, e) => SetupAssistantClicked?.Invoke(this, EventArgs.Empty)));
            var probe = EvlerenPanelParts.Button("ShakeIt live probe", (s, e) => ShakeItLiveProbeClicked?.Invoke(this, EventArgs.Empty));
            // BooleanToVisibilityConverter collapses the probe when IsDevMode is false, so it
            // takes no space outside dev mode.
            probe.SetBinding(VisibilityProperty, new Binding("IsDevMode") { Converter = new BooleanToVisibilityConverter() });
            row.Children.Add(probe);
            Child = row;
        }

        public event EventHandler SetupAssistantClicked;

        public event EventHandler ShakeItLiveProbeClicked;

        public Slider GlobalGainSlider { get; }
    }

    /// <summary>
    /// The ST Premium toast: a header that expands a panel with the preview state and the licence
    /// and preview buttons.
    /// </summary>
    public class EvlerenPremiumToastPanelControl : Border
    {
        /// <summary>
        /// Builds a header with a title and a "+" button above a panel that starts collapsed. The
        /// control never opens or closes that panel itself. The host handles CollapseClicked or the
        /// header click and changes ExpandedPanelTarget and CollapseButtonTarget.
        /// </summary>
        public EvlerenPremiumToastPanelControl()
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x22, 0x1A, 0x08));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0x9B, 0x2C));
            BorderThickness = new Thickness(1);
            Padding = new Thickness(8);
            Width = 320;
            // Sets white as the inherited text colour for every TextBlock inside the toast, which
            // keeps the bound texts readable on the dark background.
            System.Windows.Documents.TextElement.SetForeground(this, Brushes.White);

            // A transparent rather than null background makes the empty parts of the header
            // hit-testable, so HeaderMouseLeftButtonDown fires anywhere on the strip.
            var header = new DockPanel { Background = Brushes.Transparent };
            CollapseButtonTarget = new Button { Content = "+", Width = 24 };
            CollapseButtonTarget.Click += (s, e) => CollapseClicked?.Invoke(s, e);
            // Docked right before the title is added, so the title fills the remaining width to
            // its left.
            DockPanel.SetDock(CollapseButtonTarget, Dock.Right);
            header.Children.Add(CollapseButtonTarget);
            header.Children.Add(EvlerenPanelParts.BoundText("StPremiumToastTitle", 13));
            header.MouseLeftButtonDown += (s, e) => HeaderMouseLeftButtonDown?.Invoke(s, e);

            var expanded = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            expanded.Children.Add(EvlerenPanelParts.BoundText("StPremiumToastStatusText"));
            expanded.Children.Add(EvlerenPanelParts.BoundText("StPremiumToastDetailText"));
            expanded.Children.Add(EvlerenPanelParts.BoundText("DemoBoostRemainingText"));
            var buttons = new WrapPanel();
            buttons.Children.Add(EvlerenPanelParts.Button("Get a license", (s, e) => GetLicenseClicked?.Invoke(s, e)));
            var preview = EvlerenPanelParts.Button("Start 15 min preview", (s, e) => PreviewToggleClicked?.Invoke(s, e));
            // Start 15 min preview is enabled only while CanActivateDemoBoost is true.
            preview.SetBinding(UIElement.IsEnabledProperty, new Binding("CanActivateDemoBoost") { Mode = BindingMode.OneWay });
            buttons.Children.Add(preview);
            expanded.Children.Add(buttons);
            ExpandedPanelTarget = expanded;

            var stack = new StackPanel();
            stack.Children.Add(header);
            stack.Children.Add(expanded);
            Child = stack;
        }

        public event MouseButtonEventHandler HeaderMouseLeftButtonDown;

        public event RoutedEventHandler CollapseClicked;

        public event RoutedEventHandler GetLicenseClicked;

        public event RoutedEventHandler PreviewToggleClicked;

        public FrameworkElement ExpandedPanelTarget { get; }

        public Button CollapseButtonTarget { get; }
    }

    /// <summary>
    /// Advanced settings of the plugin, bound to its properties; every change is reported once the
    /// value is in.
    /// </summary>
    public class EvlerenPluginAdvancedPanelControl : StackPanel
    {
        /// <summary>
        /// All rows share one changed delegate, so SettingChanged's sender is the checkbox, slider
        /// or text box that changed. Slider rows report when a drag ends, toggles on click, and
        /// text boxes on lost focus. The property value is already written to the source by then.
        /// </summary>
        public EvlerenPluginAdvancedPanelControl()
        {
            RoutedEventHandler changed = (s, e) => SettingChanged?.Invoke(s, e);
            Children.Add(new TextBlock { Text = "Advanced", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            Children.Add(EvlerenPanelParts.BoundToggle("ST Tensioner", "STTensionerEnabled", changed));
            Children.Add(EvlerenPanelParts.BoundSlider("Tensioner duck amount", "STTensionerDuckAmount", 0.0, 1.0, changed));
            Children.Add(EvlerenPanelParts.BoundSlider("Tensioner texture floor", "STTensionerTextureFloor", 0.0, 1.0, changed));
            Children.Add(EvlerenPanelParts.BoundSlider("Tensioner master intensity", "STTensionerMasterIntensity", 0.0, 2.0, changed));
            Children.Add(EvlerenPanelParts.BoundSlider("ST balancer strength", "STBalancerStrength", 0.0, 1.0, changed));
            Children.Add(EvlerenPanelParts.BoundSlider("ST learner strength", "STLearnerStrength", 0.0, 1.0, changed));
            Children.Add(EvlerenPanelParts.BoundToggle("Use captured baseline mix", "UseBaselineMix", changed));
            // This is a bound toggle, so capturing is expressed as a boolean property.
            // BaselineMixStatus below displays the result.
            Children.Add(EvlerenPanelParts.BoundToggle("Capture baseline mix now", "CaptureBaselineMixNow", changed));
            Children.Add(EvlerenPanelParts.BoundText("BaselineMixStatus"));
            Children.Add(EvlerenPanelParts.BoundTextBox("Custom slip properties", "CustomSlipProperties", changed));
            Children.Add(EvlerenPanelParts.BoundTextBox("Custom suspension properties", "CustomSuspensionProperties", changed));
            Children.Add(EvlerenPanelParts.BoundToggle("Debug log", "DebugMode", changed));
            Children.Add(EvlerenPanelParts.BoundToggle("Tyre slip log", "TyreSlipLogging", changed));
            Children.Add(EvlerenPanelParts.BoundToggle("Suspension log", "SuspensionLogging", changed));
            Children.Add(EvlerenPanelParts.BoundToggle("Replay log", "ReplayLogging", changed));
        }

        public event RoutedEventHandler SettingChanged;
    }

    /// <summary>
    /// Programs started with a game: the game picker, the rows of the selected game and the buttons
    /// that edit and save them.
    /// </summary>
    public class EvlerenPluginAutoLaunchPanelControl : StackPanel
    {
        /// <summary>
        /// Builds a game picker, a grid of the selected game's rows, an edit/save button row and a
        /// status line. The grid and picker are bound to the source, and the buttons only raise
        /// events, so adding, removing, reloading and saving are all done by the host.
        /// </summary>
        public EvlerenPluginAutoLaunchPanelControl()
        {
            Children.Add(new TextBlock { Text = "Game auto-launch", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 6) });
            Children.Add(EvlerenPanelParts.BoundToggle("Start and stop programs with the game", "AutoStartEnabled", null));
            var game = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            game.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("AutoStartKnownGames"));
            // Selected items are written to AutoStartSelectedGameId, so the items in
            // AutoStartKnownGames are expected to be the game ids themselves.
            game.SetBinding(Selector.SelectedItemProperty, new Binding("AutoStartSelectedGameId") { Mode = BindingMode.TwoWay });
            // Forwarded with the ComboBox as sender and the original selection args.
            game.SelectionChanged += (s, e) => GameSelectionChanged?.Invoke(s, e);
            Children.Add(game);

            // Columns are generated from the row type's public properties. CanUserAddRows is
            // false, so rows are added only through the Add row button.
            var rows = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = false, MaxHeight = 220, Margin = new Thickness(0, 0, 0, 6) };
            rows.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("AutoStartRows"));
            // The two-way selection lets Remove row and Browse exe act on AutoStartSelectedRow.
            rows.SetBinding(Selector.SelectedItemProperty, new Binding("AutoStartSelectedRow") { Mode = BindingMode.TwoWay });
            Children.Add(rows);

            var buttons = new WrapPanel();
            buttons.Children.Add(EvlerenPanelParts.Button("Use active game", (s, e) => UseActiveGameClicked?.Invoke(s, e)));
            buttons.Children.Add(EvlerenPanelParts.Button("Reload", (s, e) => ReloadClicked?.Invoke(s, e)));
            buttons.Children.Add(EvlerenPanelParts.Button("Save", (s, e) => SaveClicked?.Invoke(s, e)));
            buttons.Children.Add(EvlerenPanelParts.Button("Add row", (s, e) => AddRowClicked?.Invoke(s, e)));
            buttons.Children.Add(EvlerenPanelParts.Button("Remove row", (s, e) => RemoveSelectedRowClicked?.Invoke(s, e)));
            buttons.Children.Add(EvlerenPanelParts.Button("Browse exe", (s, e) => BrowseExeClicked?.Invoke(s, e)));
            Children.Add(buttons);
            Children.Add(EvlerenPanelParts.BoundText("AutoStartMappingStatus"));
        }

        public event RoutedEventHandler UseActiveGameClicked;

        public event RoutedEventHandler ReloadClicked;

        public event RoutedEventHandler SaveClicked;

        public event RoutedEventHandler AddRowClicked;

        public event RoutedEventHandler RemoveSelectedRowClicked;

        public event RoutedEventHandler BrowseExeClicked;

        public event SelectionChangedEventHandler GameSelectionChanged;
    }
}
