/*
 * Builds a scrollable side rail in four parts, in this order: audio output, shaker layout,
 * mapping, and the guide and profile actions. Most buttons, lists and text blocks are exposed
 * read-only, so the window can set their text, items and enabled state. Each click or selection is
 * re-raised as a public event with the original control as the sender. The panel itself keeps no
 * mapping state: the window switches between layout picking and mapping with
 * SetLayoutSelectionMode, and it opens the guided sub-options with the other Set methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVLEREN.UI
{
    /// <summary>
    /// The Setup Assistant's side rail: audio output selection and test, shaker layout, guided
    /// mapping, the mapping log, and the SimHub guide and profile actions. Its controls are exposed
    /// so the window can read and update them; its buttons and lists raise the events the window
    /// handles.
    /// </summary>
    public class EvlerenSetupAssistantMappingPanelControl : UserControl
    {
        /// <summary>
        /// The section containers are private, so only the Set methods change their visibility. The
        /// layout and mapping sections are both visible until SetLayoutSelectionMode is first
        /// called.
        /// </summary>
        private readonly StackPanel _layoutSection = new StackPanel();
        private readonly StackPanel _mappingSection = new StackPanel();
        /// <summary>
        /// The guided options start collapsed. The same-channel question sits inside them, so it
        /// shows only when both panels are visible.
        /// </summary>
        private readonly StackPanel _guidedOptions = new StackPanel { Visibility = Visibility.Collapsed };
        private readonly StackPanel _sameChannelDecision = new StackPanel { Visibility = Visibility.Collapsed };
        /// <summary>
        /// Kept as a field so SetGuidedNextChannelCaption can replace the caption later.
        /// </summary>
        private readonly Button _guidedNextChannelButton;

        public EvlerenSetupAssistantMappingPanelControl()
        {
            var root = new StackPanel { Margin = new Thickness(12) };

            root.Children.Add(Heading("Audio output"));
            // DropDownOpened is forwarded as well as SelectionChanged, so the window is told
            // before the list is shown as well as after a pick.
            AudioDeviceCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            AudioDeviceCombo.DropDownOpened += (s, e) => AudioDeviceDropDownOpened?.Invoke(s, e);
            AudioDeviceCombo.SelectionChanged += (s, e) => AudioDeviceSelectionChanged?.Invoke(s, e);
            root.Children.Add(AudioDeviceCombo);
            AudioChannelCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            AudioChannelCombo.DropDownOpened += (s, e) => AudioChannelDropDownOpened?.Invoke(s, e);
            AudioChannelCombo.SelectionChanged += (s, e) => AudioChannelSelectionChanged?.Invoke(s, e);
            root.Children.Add(AudioChannelCombo);
            root.Children.Add(new TextBlock { Text = "Channel count" });
            ChannelCountOverrideCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            ChannelCountOverrideCombo.SelectionChanged += (s, e) => ChannelCountOverrideSelectionChanged?.Invoke(s, e);
            root.Children.Add(ChannelCountOverrideCombo);
            root.Children.Add(new TextBlock { Text = "Pulse strength" });
            // The range is 0.10 to 1.00, starting at 0.50. This slider raises no event of its own,
            // so the window has to read Value whenever it needs it.
            PulseStrengthSlider = new Slider { Minimum = 0.10, Maximum = 1.00, Value = 0.50, Margin = new Thickness(0, 0, 0, 6) };
            root.Children.Add(PulseStrengthSlider);
            // The buttons in this row are not exposed, so the window cannot enable, disable or
            // relabel them; it can only react to their events.
            root.Children.Add(Row(
                Button("Refresh", (s, e) => RefreshAudioClicked?.Invoke(s, e)),
                Button("Test device", (s, e) => TestDeviceClicked?.Invoke(s, e)),
                Button("Copy diagnostics", (s, e) => CopyAudioDiagnosticsClicked?.Invoke(s, e)),
                Button("ShakeIt Motors guide", (s, e) => OpenShakeItMotorsGuideClicked?.Invoke(s, e))));
            // Nothing is added to this panel here, so any channel buttons come from the window.
            ChannelButtonPanel = new WrapPanel();
            root.Children.Add(ChannelButtonPanel);
            // Text() with no argument starts with an empty string, which the window fills later.
            AudioStatusText = Text();
            root.Children.Add(AudioStatusText);

            _layoutSection.Children.Add(Heading("Shaker layout"));
            LayoutStatusText = Text();
            LayoutSummaryText = Text();
            _layoutSection.Children.Add(LayoutStatusText);
            _layoutSection.Children.Add(LayoutSummaryText);
            StartMappingButton = Button("Use this layout", (s, e) => StartMappingClicked?.Invoke(s, e));
            ClearLayoutButton = Button("Clear layout", (s, e) => ClearLayoutClicked?.Invoke(s, e));
            _layoutSection.Children.Add(Row(StartMappingButton, ClearLayoutButton));
            root.Children.Add(_layoutSection);

            _mappingSection.Children.Add(Heading("Mapping"));
            StartGuidedMappingButton = Button("Start guided mapping", (s, e) => StartGuidedMappingClicked?.Invoke(s, e));
            // The way back to picking a layout stays here, in the section that mapping mode shows.
            _mappingSection.Children.Add(Row(StartGuidedMappingButton, Button("Change layout", (s, e) => ChangeLayoutClicked?.Invoke(s, e))));
            MappingPromptText = Text();
            _mappingSection.Children.Add(MappingPromptText);
            // This caption is the same default that SetGuidedNextChannelCaption falls back to.
            _guidedNextChannelButton = Button("No, next channel", (s, e) => GuidedNextChannelClicked?.Invoke(s, e));
            _guidedOptions.Children.Add(Row(_guidedNextChannelButton, Button("Test again", (s, e) => GuidedTestAgainClicked?.Invoke(s, e))));
            _sameChannelDecision.Children.Add(Text("Another shaker on the same channel?"));
            _guidedOptions.Children.Add(_sameChannelDecision);
            _mappingSection.Children.Add(_guidedOptions);
            MappingConfirmButton = Button("Confirm", (s, e) => MappingConfirmClicked?.Invoke(s, e));
            MappingRepeatButton = Button("Repeat", (s, e) => MappingRepeatClicked?.Invoke(s, e));
            MappingClearButton = Button("Clear", (s, e) => MappingClearClicked?.Invoke(s, e));
            FinishMappingButton = Button("Finish mapping", (s, e) => FinishMappingClicked?.Invoke(s, e));
            _mappingSection.Children.Add(Row(MappingConfirmButton, MappingRepeatButton, MappingClearButton, FinishMappingButton));
            ViewMappingButton = Button("View mapping", (s, e) => ViewMappingClicked?.Invoke(s, e));
            OpenMappingFolderButton = Button("Open folder", (s, e) => OpenMappingFolderClicked?.Invoke(s, e));
            _mappingSection.Children.Add(Row(ViewMappingButton, OpenMappingFolderButton));
            MappingStatusText = Text();
            _mappingSection.Children.Add(MappingStatusText);
            MappingLogText = Text();
            // The log scrolls once it is taller than 180 units. The expander starts collapsed, so
            // the log takes no room until it is opened.
            MappingLogScroll = new ScrollViewer { MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MappingLogText };
            MappingLogExpander = new Expander { Header = "Mapping log", Content = MappingLogScroll };
            _mappingSection.Children.Add(MappingLogExpander);
            root.Children.Add(_mappingSection);

            root.Children.Add(Heading("SimHub"));
            SimHubGuideText = Text();
            root.Children.Add(SimHubGuideText);
            ViewSimHubGuideButton = Button("View guide", (s, e) => ViewSimHubGuideClicked?.Invoke(s, e));
            CopySimHubGuideButton = Button("Copy guide", (s, e) => CopySimHubGuideClicked?.Invoke(s, e));
            SaveSimHubGuideButton = Button("Save guide", (s, e) => SaveSimHubGuideClicked?.Invoke(s, e));
            root.Children.Add(Row(ViewSimHubGuideButton, CopySimHubGuideButton, SaveSimHubGuideButton));
            GenerateSoundOutputProfileButton = Button("Generate profile", (s, e) => GenerateSoundOutputProfileClicked?.Invoke(s, e));
            AnalyzeSoundOutputProfileButton = Button("Analyze profile", (s, e) => AnalyzeSoundOutputProfileClicked?.Invoke(s, e));
            OpenSwitchSimHubButton = Button("Open SimHub", (s, e) => OpenSwitchSimHubClicked?.Invoke(s, e));
            root.Children.Add(Row(GenerateSoundOutputProfileButton, AnalyzeSoundOutputProfileButton, OpenSwitchSimHubButton));

            // The whole rail scrolls as one, so each section keeps its natural height.
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
            // The rail starts with the light colours; the window calls ApplySystemTheme again to
            // switch to dark.
            ApplySystemTheme(false);
        }

        public event RoutedEventHandler RefreshAudioClicked;
        public event RoutedEventHandler CopyAudioDiagnosticsClicked;
        public event RoutedEventHandler OpenShakeItMotorsGuideClicked;
        public event RoutedEventHandler TestDeviceClicked;
        public event RoutedEventHandler StartGuidedMappingClicked;
        public event RoutedEventHandler GuidedNextChannelClicked;
        public event RoutedEventHandler GuidedTestAgainClicked;
        public event RoutedEventHandler MappingConfirmClicked;
        public event RoutedEventHandler MappingRepeatClicked;
        public event RoutedEventHandler MappingClearClicked;
        public event RoutedEventHandler FinishMappingClicked;
        public event RoutedEventHandler ViewMappingClicked;
        public event RoutedEventHandler OpenMappingFolderClicked;
        public event RoutedEventHandler ViewSimHubGuideClicked;
        public event RoutedEventHandler CopySimHubGuideClicked;
        public event RoutedEventHandler SaveSimHubGuideClicked;
        public event RoutedEventHandler OpenSwitchSimHubClicked;
        public event RoutedEventHandler GenerateSoundOutputProfileClicked;
        public event RoutedEventHandler AnalyzeSoundOutputProfileClicked;
        public event RoutedEventHandler ChangeLayoutClicked;
        public event RoutedEventHandler StartMappingClicked;
        public event RoutedEventHandler ClearLayoutClicked;
        public event EventHandler AudioDeviceDropDownOpened;
        public event EventHandler AudioChannelDropDownOpened;
        public event SelectionChangedEventHandler AudioDeviceSelectionChanged;
        public event SelectionChangedEventHandler AudioChannelSelectionChanged;
        public event SelectionChangedEventHandler ChannelCountOverrideSelectionChanged;

        public ComboBox AudioDeviceCombo { get; }
        public ComboBox AudioChannelCombo { get; }
        public ComboBox ChannelCountOverrideCombo { get; }
        public Slider PulseStrengthSlider { get; }
        public Panel ChannelButtonPanel { get; }
        public TextBlock AudioStatusText { get; }
        public TextBlock LayoutStatusText { get; }
        public TextBlock LayoutSummaryText { get; }
        public Button StartMappingButton { get; }
        public Button ClearLayoutButton { get; }
        public Button StartGuidedMappingButton { get; }
        public TextBlock MappingPromptText { get; }
        public Button MappingConfirmButton { get; }
        public Button MappingRepeatButton { get; }
        public Button MappingClearButton { get; }
        public Button FinishMappingButton { get; }
        public Button ViewMappingButton { get; }
        public Button OpenMappingFolderButton { get; }
        public TextBlock MappingStatusText { get; }
        public TextBlock MappingLogText { get; }
        public ScrollViewer MappingLogScroll { get; }
        public Expander MappingLogExpander { get; }
        public TextBlock SimHubGuideText { get; }
        public Button ViewSimHubGuideButton { get; }
        public Button CopySimHubGuideButton { get; }
        public Button SaveSimHubGuideButton { get; }
        public Button GenerateSoundOutputProfileButton { get; }
        public Button AnalyzeSoundOutputProfileButton { get; }
        public Button OpenSwitchSimHubButton { get; }

        /// <summary>
        /// While the layout is being picked only the layout section shows; otherwise the mapping does.
        /// </summary>
        public void SetLayoutSelectionMode(bool active)
        {
            // The two sections are always set opposite to each other, so exactly one of them shows
            // after any call.
            _layoutSection.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            _mappingSection.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetGuidedOptionsExpanded(bool expanded)
        {
            _guidedOptions.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetSameChannelDecisionVisible(bool visible)
        {
            _sameChannelDecision.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetGuidedNextChannelCaption(string caption)
        {
            // Null, empty or whitespace restores the default caption. For example, passing "  "
            // shows "No, next channel".
            _guidedNextChannelButton.Content = string.IsNullOrWhiteSpace(caption) ? "No, next channel" : caption;
        }

        public void ApplySystemTheme(bool dark)
        {
            // Background and Foreground are set on the control itself. Text blocks inside inherit
            // the foreground, because none of them sets its own. Each call creates a new
            // background brush.
            Background = dark ? new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)) : new SolidColorBrush(Color.FromRgb(0xF4, 0xF4, 0xF4));
            Foreground = dark ? Brushes.White : Brushes.Black;
        }

        private static TextBlock Heading(string text)
        {
            // The 10 units above and 4 below separate each heading from the section before it.
            return new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 10, 0, 4) };
        }

        private static TextBlock Text(string text = "")
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        }

        /// <summary>
        /// Every button in the rail gets this shared margin and padding, and its click handler is
        /// attached only here.
        /// </summary>
        private static Button Button(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A WrapPanel lets a row's buttons move onto the next line when the rail is narrower than
        /// the row.
        /// </summary>
        private static WrapPanel Row(params UIElement[] children)
        {
            var row = new WrapPanel();
            foreach (UIElement child in children)
                row.Children.Add(child);
            return row;
        }
    }
}
