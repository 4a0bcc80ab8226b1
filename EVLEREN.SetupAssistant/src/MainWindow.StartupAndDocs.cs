/*
 * Wires up the setup assistant's main window and carries several of its side jobs. These are
 * rig-zone hover hints built from the latest physical map and profile analyses, naming the mapping
 * panel's controls in the window's name scope, and Win32 calls for raising another window. It also
 * builds a starter profile readme, exports audio diagnostics, and loads online markdown guides
 * into read-only rich text boxes. Profile analyses live in tabs tracked by path in two path-keyed
 * dictionaries, a path order list and the latest-profile fields. Closing a tab clears all of these
 * together before the tab selection, action panel and footer buttons are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using EVLEREN.Core.Mcp4h;
using EVLEREN.Core.Setup;
using EVLEREN.SetupAssistant.Audio;
using EVLEREN.UI;

namespace EVLEREN.SetupAssistant
{
    public partial class MainWindow
    {
        private const double CompactWindowWidth = 980;
        private const double ExpandedWindowWidth = 1400;
        private const double SetupRailWidth = 420;
        private const double BelgianAnthemGapSeconds = 0.12;
        /// <summary>
        /// These are Win32 command values: GW_OWNER asks GetWindow for a window's owner, and
        /// SW_RESTORE asks ShowWindow to restore a minimised window.
        /// </summary>
        private const uint GW_OWNER = 4;
        private const int SW_RESTORE = 9;
        /// <summary>
        /// The documentation base. Paths under raw are downloaded as plain markdown text by
        /// LoadOnlineMarkdownDocAsync, while blob and tree paths are pages for the browser and for
        /// the failure message.
        /// </summary>
        private const string DocsBaseUrl = "https://repo.example/EVLEREN/";
        private const string UpdatesGuideRawUrl = DocsBaseUrl + "raw/main/docs/UPDATES.md";
        private const string CreditsGuideRawUrl = DocsBaseUrl + "raw/main/docs/CREDITS.md";
        private const string CreditsGuideGitHubUrl = DocsBaseUrl + "blob/main/docs/CREDITS.md";
        private const string ShakeItMotorsGuideRawUrl = DocsBaseUrl + "raw/main/docs/SHAKEIT_MOTORS.md";
        private const string ShakeItMotorsGuideWebUrl = DocsBaseUrl + "blob/main/docs/SHAKEIT_MOTORS.md";
        private const string FourChannelGuideRawUrl = DocsBaseUrl + "raw/main/docs/FOUR_CHANNEL.md";
        private const string FourChannelGuideWebUrl = DocsBaseUrl + "blob/main/docs/FOUR_CHANNEL.md";
        private const string DocsFolderUrl = DocsBaseUrl + "tree/main/docs";

        private readonly AudioPulseBackendRegistry _audioBackends = new AudioPulseBackendRegistry();
        private IList<AudioPulseDevice> _audioDevices = new List<AudioPulseDevice>();
        private readonly List<string> _installedZoneIds = new List<string>();
        /// <summary>
        /// Draft mapping lines are keyed by zone id, case-insensitively; a dictionary keeps no
        /// order, so the zone order lives in the list below.
        /// </summary>
        private readonly Dictionary<string, string> _draftMappingLinesByZoneId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _draftMappingZoneOrder = new List<string>();
        /// <summary>
        /// The targets of a guided mapping run, with the index of the current one.
        /// </summary>
        private readonly List<AudioPulseTarget> _guidedTargets = new List<AudioPulseTarget>();
        private int _guidedTargetIndex;
        private readonly Dictionary<int, string> _guidedChannelToZone = new Dictionary<int, string>();
        private readonly HashSet<string> _guidedMappedZoneIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private RigSetupZoneDescriptor _lastProofDescriptor;
        private AudioPulseTarget _lastProofTarget;
        private string _lastProofDeviceName = string.Empty;
        private string _lastConfirmedMapping = string.Empty;
        private string _lastPulseBackend = string.Empty;
        private string _lastPulseDeviceName = string.Empty;
        private string _lastPulseTarget = string.Empty;
        private string _lastPulseResult = string.Empty;
        private int _lastPulseDetectedChannels;
        private int _lastPulseSelectedChannels;
        private bool _completedMappingCleared;
        private bool _loadedCompletedMappingCsv;
        private bool _mappingChangedSinceLastCompletedSave;
        private bool _pendingRestoreMappingLogExpanded = true;
        private string _pendingRestoreDeviceBackendId = string.Empty;
        private string _pendingRestoreDeviceKey = string.Empty;
        private string _pendingRestoreRigSideChooserState = string.Empty;
        private string _pendingRestoreSelectedSimHubProfileAnalysisPath = string.Empty;
        private readonly List<string> _pendingRestoreSimHubProfileAnalysisPaths = new List<string>();
        private readonly List<string> _simHubProfileAnalysisPathOrder = new List<string>();
        /// <summary>
        /// Open analysis tabs keyed by profile path, case-insensitively, like the results
        /// dictionary; this map, the results and the order list are all cleared together when a tab
        /// closes.
        /// </summary>
        private readonly Dictionary<string, TabItem> _simHubProfileAnalysisTabsByPath = new Dictionary<string, TabItem>(StringComparer.OrdinalIgnoreCase);
        private string _latestSimHubProfilePath = string.Empty;
        private string _latestSimHubProfileAnalysisText = string.Empty;
        private string _latestSimHubGuidePath = string.Empty;
        private string _lastLayoutToggleZoneId = string.Empty;
        /// <summary>
        /// The timestamps here and below start at DateTime.MinValue, before any event has happened.
        /// </summary>
        private DateTime _lastLayoutToggleUtc = DateTime.MinValue;
        private string _anthemArmZoneId = string.Empty;
        private string _anthemClickZoneId = string.Empty;
        private string _anthemLastCountedZoneId = string.Empty;
        private DateTime _anthemArmUtc = DateTime.MinValue;
        private DateTime _anthemClickUtc = DateTime.MinValue;
        private DateTime _anthemLastCountedUtc = DateTime.MinValue;
        private DateTime _anthemLastTriggeredUtc = DateTime.MinValue;
        private DateTime _anthemSequenceStartUtc = DateTime.MinValue;
        private int _anthemClickCount;
        private string _pulseVisualActiveRouteText = string.Empty;
        private string _pulseVisualLastRouteText = string.Empty;
        private DateTime _pulseVisualIdleStartUtc = DateTime.MinValue;
        private DateTime _pulseVisualPulseStartUtc = DateTime.MinValue;
        private double _pulseVisualPulseDurationSeconds = 0.75;

        // The side rail's controls, which the mapping panel builds.
        internal Button StartGuidedMappingButton;
        internal Button FinishMappingButton;
        internal Button GenerateSoundOutputProfileButton;
        internal Button AnalyzeSoundOutputProfileButton;
        internal Button ViewSimHubGuideButton;
        internal Button ViewMappingButton;
        internal Button OpenMappingFolderButton;
        internal Button OpenSwitchSimHubButton;
        internal Button CopySimHubGuideButton;
        internal Button SaveSimHubGuideButton;
        internal Button MappingConfirmButton;
        internal Button MappingRepeatButton;
        internal Button MappingClearButton;
        internal Button StartMappingButton;
        internal Button ClearLayoutButton;
        internal ComboBox ChannelCountOverrideCombo;
        internal Panel ChannelButtonPanel;
        internal Slider PulseStrengthSlider;
        internal TextBlock MappingPromptText;
        internal TextBlock LayoutStatusText;
        internal TextBlock LayoutSummaryText;
        internal TextBlock MappingLogText;
        internal ScrollViewer MappingLogScroll;
        internal Expander MappingLogExpander;
        internal TextBlock SimHubGuideText;

        /// <summary>
        /// Builds the window, gives the side rail's controls their names, and joins the start-up,
        /// closing and key handlers, the rig view, the panels and the timers.
        /// </summary>
        public MainWindow()
        {
            // These are made before InitializeComponent, so they already exist when the component
            // and the handlers wired below first run.
            _channelOverrideByDeviceKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _guidedPulseRepeatTimer = new DispatcherTimer();
            _simHubProfileAnalysisResultsByPath = new Dictionary<string, SimHubProfileAnalysisResult>(StringComparer.OrdinalIgnoreCase);
            InitializeComponent();
            // SetupMappingPanel exists only once InitializeComponent has run, so its audio
            // controls are taken from it here.
            AudioDeviceCombo = SetupMappingPanel.AudioDeviceCombo;
            AudioChannelCombo = SetupMappingPanel.AudioChannelCombo;
            AudioStatusText = SetupMappingPanel.AudioStatusText;
            MappingStatusText = SetupMappingPanel.MappingStatusText;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            // This static event reports Windows user preference changes to the window.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
            RigView.RigZoneClicked += RigView_RigZoneClicked;
            RigView.RigZoneRightClicked += RigView_RigZoneRightClicked;
            // The rig view asks this delegate for a zone's tooltip text.
            RigView.RigOverviewControl.RigZoneHoverHintProvider = BuildRigZoneHoverHint;
            ConfigureGuidedPulseRepeatTimer();
            InitializePulseVisualPanel();
            WireSetupMappingPanelEvents();
            InitializeChannelOverrideChoices();
            TryStartSetupUpdateCheck();
        }

        /// <summary>
        /// The rig view's hover hint: an unmapped zone tells how to map it; a mapped one names its
        /// saved route and the effects that the best analysed profile sends to that channel.
        /// </summary>
        private string BuildRigZoneHoverHint(RigZoneInteractionEventArgs args)
        {
            // A null args gives an empty zone id. The display name is matched against each route's
            // trimmed Shaker name, case-insensitively, and the first match wins; no match falls
            // back to the how-to-map hint.
            string zone = RigSetupMappingCsv.FormatZoneDisplayName(args == null ? string.Empty : args.ZoneId);
            PhysicalMapRoute route = LoadLatestPhysicalMapRoutes()
                .FirstOrDefault(r => string.Equals((r.Shaker ?? string.Empty).Trim(), zone, StringComparison.OrdinalIgnoreCase));
            if (route == null)
                return BuildUnmappedRigZoneHoverHint(zone);

            // The second line names the device and channel, with a channel of 0 or less shown as
            // All; channel 3 shows as Ch 3.
            var lines = new List<string> { zone, route.Device + ", " + (route.Channel <= 0 ? "All" : "Ch " + route.Channel.ToString(CultureInfo.InvariantCulture)) };
            List<string> labels = BuildProfileHoverRouteLabelsForChannel(GetBestProfileAnalysisResultForRoute(route), route.Channel);
            // Effect labels follow a blank line, and only when the best analysis has labels for
            // that channel.
            if (labels.Count > 0)
            {
                lines.Add(string.Empty);
                lines.AddRange(labels);
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Takes the side rail's controls from the mapping panel, under the names the window uses.
        /// </summary>
        private void NameSetupMappingPanelParts()
        {
            // Each control is stored in its field inside the call, so the field and the name scope
            // hold the same object. The registered name equals the field name, so FindName with
            // that string finds it.
            EvlerenSetupAssistantMappingPanelControl panel = SetupMappingPanel;
            RegisterLayoutName(StartGuidedMappingButton = panel.StartGuidedMappingButton, "StartGuidedMappingButton");
            RegisterLayoutName(FinishMappingButton = panel.FinishMappingButton, "FinishMappingButton");
            RegisterLayoutName(GenerateSoundOutputProfileButton = panel.GenerateSoundOutputProfileButton, "GenerateSoundOutputProfileButton");
            RegisterLayoutName(AnalyzeSoundOutputProfileButton = panel.AnalyzeSoundOutputProfileButton, "AnalyzeSoundOutputProfileButton");
            RegisterLayoutName(ViewSimHubGuideButton = panel.ViewSimHubGuideButton, "ViewSimHubGuideButton");
            RegisterLayoutName(ViewMappingButton = panel.ViewMappingButton, "ViewMappingButton");
            RegisterLayoutName(OpenMappingFolderButton = panel.OpenMappingFolderButton, "OpenMappingFolderButton");
            RegisterLayoutName(OpenSwitchSimHubButton = panel.OpenSwitchSimHubButton, "OpenSwitchSimHubButton");
            RegisterLayoutName(CopySimHubGuideButton = panel.CopySimHubGuideButton, "CopySimHubGuideButton");
            RegisterLayoutName(SaveSimHubGuideButton = panel.SaveSimHubGuideButton, "SaveSimHubGuideButton");
            RegisterLayoutName(MappingConfirmButton = panel.MappingConfirmButton, "MappingConfirmButton");
            RegisterLayoutName(MappingRepeatButton = panel.MappingRepeatButton, "MappingRepeatButton");
            RegisterLayoutName(MappingClearButton = panel.MappingClearButton, "MappingClearButton");
            RegisterLayoutName(StartMappingButton = panel.StartMappingButton, "StartMappingButton");
            RegisterLayoutName(ClearLayoutButton = panel.ClearLayoutButton, "ClearLayoutButton");
            RegisterLayoutName(ChannelCountOverrideCombo = panel.ChannelCountOverrideCombo, "ChannelCountOverrideCombo");
            RegisterLayoutName(ChannelButtonPanel = panel.ChannelButtonPanel, "ChannelButtonPanel");
            RegisterLayoutName(PulseStrengthSlider = panel.PulseStrengthSlider, "PulseStrengthSlider");
            RegisterLayoutName(MappingPromptText = panel.MappingPromptText, "MappingPromptText");
            RegisterLayoutName(LayoutStatusText = panel.LayoutStatusText, "LayoutStatusText");
            RegisterLayoutName(LayoutSummaryText = panel.LayoutSummaryText, "LayoutSummaryText");
            RegisterLayoutName(MappingLogText = panel.MappingLogText, "MappingLogText");
            RegisterLayoutName(MappingLogScroll = panel.MappingLogScroll, "MappingLogScroll");
            RegisterLayoutName(MappingLogExpander = panel.MappingLogExpander, "MappingLogExpander");
            RegisterLayoutName(SimHubGuideText = panel.SimHubGuideText, "SimHubGuideText");
        }

        /// <summary>
        /// The layout is built in code, so a connected element is only given its place in the
        /// window's name scope, under its own name.
        /// </summary>
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Only named FrameworkElements are registered, and a name already in the scope is left
            // as it is; connectionId is not used.
            var element = target as FrameworkElement;
            if (element != null && !string.IsNullOrWhiteSpace(element.Name) && FindName(element.Name) == null)
                RegisterLayoutName(element, element.Name);
        }

        /// <summary>
        /// These Win32 calls walk the top-level windows, read each window's process, title, class,
        /// visibility and owner, and raise one.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Restores a minimised window and makes it the foreground window.
        /// </summary>
        private static void BringWindowToFront(IntPtr hWnd)
        {
            // A zero handle is ignored. Restoring only when minimised leaves a maximised window
            // maximised, since SW_RESTORE would return it to its normal size.
            if (hWnd == IntPtr.Zero)
                return;
            if (IsIconic(hWnd))
                ShowWindow(hWnd, SW_RESTORE);
            SetForegroundWindow(hWnd);
        }

        private static string JsonEscape(string value)
        {
            var sb = new StringBuilder();
            // Escaping is delegated to the cue serializer, so it matches that JSON output; null
            // escapes as an empty string.
            Mcp4hCueJsonSerializer.AppendEscaped(sb, value ?? string.Empty);
            return sb.ToString();
        }

        /// <summary>
        /// A channel that drives a front shaker, a pedal or the pedal plate.
        /// </summary>
        private static bool IsStarterFrontOrPedalChannel(List<PhysicalMapRoute> routes)
        {
            // The mapped shaker names are lowercased. Pedal and the 4cornerf key are looked for in
            // the normalized match key, while front is looked for in the plain lowercased text. A
            // channel may also pass IsStarterRearOrSeatChannel, because the two checks are
            // independent.
            string physical = FormatPhysicalShakerNames(routes ?? new List<PhysicalMapRoute>()).ToLowerInvariant();
            string key = NormalizeDeviceMatchKey(physical);
            return key.Contains("pedal") || key.Contains("4cornerf") || physical.Contains("front");
        }

        /// <summary>
        /// A channel that drives the seat, the backrest, the shifter or a rear shaker.
        /// </summary>
        private static bool IsStarterRearOrSeatChannel(List<PhysicalMapRoute> routes)
        {
            string physical = FormatPhysicalShakerNames(routes ?? new List<PhysicalMapRoute>()).ToLowerInvariant();
            string key = NormalizeDeviceMatchKey(physical);
            // This uses the same two-text matching as the front check: seat, backrest, shifter and
            // 4cornerr are looked for in the normalized key, and rear in the lowercased text.
            return key.Contains("seat") || key.Contains("backrest") || key.Contains("shifter") || key.Contains("4cornerr") || physical.Contains("rear");
        }

        private string BuildStarterSimHubProfileReadme(string csvPath, List<string> profilePaths, List<PhysicalMapRoute> routes)
        {
            var sb = new StringBuilder();
            sb.AppendLine("EVLEREN starter SimHub profiles");
            // The time is local, formatted with the invariant culture; only the CSV's file name
            // appears, not its folder.
            sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " from " + Path.GetFileName(csvPath ?? string.Empty) + ".");
            sb.AppendLine();
            sb.AppendLine("Profiles:");
            foreach (string path in profilePaths ?? new List<string>())
                sb.AppendLine("- " + Path.GetFileName(path));
            sb.AppendLine();
            sb.AppendLine("Physical map:");
            // Null routes are skipped. Rows are sorted by device, case-insensitively, then by
            // channel number, so device A channel 1 comes before device A channel 2, which comes
            // before device B channel 1.
            foreach (PhysicalMapRoute route in (routes ?? new List<PhysicalMapRoute>()).Where(r => r != null).OrderBy(r => r.Device, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Channel))
                sb.AppendLine("- " + route.Device + " > Ch " + route.Channel.ToString(CultureInfo.InvariantCulture) + " > " + route.Shaker);
            sb.AppendLine();
            sb.AppendLine("In SimHub, open ShakeIt Bass Shakers, import a profile for its output device, and check that each");
            sb.AppendLine("channel drives the shaker listed above.");
            return sb.ToString();
        }

        /// <summary>
        /// Copies the audio diagnostics to the clipboard and saves them beside the mapping files.
        /// </summary>
        private void ExportAudioDiagnosticsToFile()
        {
            try
            {
                var sb = new StringBuilder();
                // Timestamped in UTC with the round-trip format.
                sb.AppendLine("EVLEREN Setup Assistant audio diagnostics " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                sb.AppendLine("Enumeration: " + (_audioBackends.LastEnumerationDiagnostics ?? string.Empty));
                foreach (AudioPulseDevice device in _audioDevices ?? new List<AudioPulseDevice>())
                {
                    if (device != null)
                        sb.AppendLine("Device: " + device.Name + " | backend " + device.BackendId + " | " + device.Channels.ToString(CultureInfo.InvariantCulture) + " ch");
                }

                sb.AppendLine("Last pulse: backend " + _lastPulseBackend + ", device " + _lastPulseDeviceName + ", target " + _lastPulseTarget
                    + ", detected " + _lastPulseDetectedChannels.ToString(CultureInfo.InvariantCulture) + " ch, played "
                    + _lastPulseSelectedChannels.ToString(CultureInfo.InvariantCulture) + " ch, result " + _lastPulseResult);
                string text = sb.ToString();
                string folder = GetSetupAssistantFolderPath();
                // The folder is created if needed, and audio-diagnostics.txt is overwritten on
                // every export.
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "audio-diagnostics.txt");
                File.WriteAllText(path, text, Encoding.UTF8);
                // The file is already written by this point, and a clipboard error is ignored.
                try { Clipboard.SetText(text); }
                catch { }
                AudioStatusText.Text = "Audio diagnostics copied and saved to " + path + ".";
            }
            catch (Exception ex)
            {
                // Any other failure, such as creating the folder or writing the file, ends here
                // and is shown in the audio status line.
                AudioStatusText.Text = "Audio diagnostics failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Each guide opener passes the web page, a success message and a failure prefix to
        /// OpenDocumentationUrl.
        /// </summary>
        private void OpenShakeItMotorsGuide()
        {
            OpenDocumentationUrl(ShakeItMotorsGuideWebUrl, "Opened the ShakeIt Motors guide.", "Could not open the ShakeIt Motors guide");
        }

        private void OpenFourChannelGuide()
        {
            OpenDocumentationUrl(FourChannelGuideWebUrl, "Opened the 4-channel guide.", "Could not open the 4-channel guide");
        }

        private void OpenDocsFolder()
        {
            OpenDocumentationUrl(DocsFolderUrl, "Opened the documentation folder.", "Could not open the documentation folder");
        }

        private void SimHubGuideRefreshShakeItMotorsGuideButton_Click(object sender, RoutedEventArgs e)
        {
            // The box is looked up by name at click time; if it is not found, null makes the load
            // return at once. Force is true, so the guide downloads again even if it is already
            // shown.
            LoadOnlineMarkdownDocAsync(FindName("SimHubMotorsOnlineDocText") as RichTextBox, ShakeItMotorsGuideRawUrl, ShakeItMotorsGuideWebUrl, "ShakeIt Motors", true);
        }

        private void SimHubGuideRefreshFourChannelGuideButton_Click(object sender, RoutedEventArgs e)
        {
            LoadOnlineMarkdownDocAsync(FindName("SimHubFourChannelOnlineDocText") as RichTextBox, FourChannelGuideRawUrl, FourChannelGuideWebUrl, "4-channel setup", true);
        }

        /// <summary>
        /// A guide tab loads its document the first time it is shown, or again when forced.
        /// </summary>
        private void EnsureOnlineDocsForSelectedSimHubHelperTab(bool force)
        {
            // Only the four guide tabs load a document; the main guide tab and the analysis tabs
            // load nothing.
            object selected = SimHubGuideAnalysisTabs == null ? null : SimHubGuideAnalysisTabs.SelectedItem;
            if (selected == SimHubMotorsGuideTab)
                LoadOnlineMarkdownDocAsync(SimHubMotorsOnlineDocText, ShakeItMotorsGuideRawUrl, ShakeItMotorsGuideWebUrl, "ShakeIt Motors", force);
            else if (selected == SimHubFourChannelGuideTab)
                LoadOnlineMarkdownDocAsync(SimHubFourChannelOnlineDocText, FourChannelGuideRawUrl, FourChannelGuideWebUrl, "4-channel setup", force);
            else if (selected == SimHubCreditsGuideTab)
                LoadOnlineMarkdownDocAsync(SimHubCreditsOnlineDocText, CreditsGuideRawUrl, CreditsGuideGitHubUrl, "Credits", force);
            else if (selected == SimHubUpdatesGuideTab)
                LoadOnlineMarkdownDocAsync(SimHubUpdatesOnlineDocText, UpdatesGuideRawUrl, DocsBaseUrl + "blob/main/docs/UPDATES.md", "Updates", force);
        }

        /// <summary>
        /// Downloads a markdown document and shows it as plain paragraphs: "#" lines as headings,
        /// "-" and "*" lines as bullets. A failed download names the page to open instead.
        /// </summary>
        private Task LoadOnlineMarkdownDocAsync(RichTextBox box, string rawUrl, string webUrl, string title, bool force)
        {
            // The box's Tag records the raw URL it last started loading. The same URL without
            // force returns a completed task and keeps the document already shown.
            if (box == null || (!force && box.Tag as string == rawUrl))
                return Task.FromResult(0);

            // The Tag is set before the download starts, so selecting the tab again while it loads
            // does not start a second download.
            box.Tag = rawUrl;
            box.IsReadOnly = true;
            // The placeholder shows at once on the UI thread.
            box.Document = new FlowDocument(new Paragraph(new Run("Loading " + title + "...")));
            // The blocking download runs on a thread-pool thread, so the window stays responsive.
            // The task ends once the result is queued to the dispatcher, not when it is shown.
            return Task.Run(() =>
            {
                string markdown;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("User-Agent", "EVLEREN Setup Assistant");
                        markdown = client.DownloadString(rawUrl);
                    }
                }
                catch (Exception ex)
                {
                    // A failure becomes markdown, so the same renderer shows a heading, the error
                    // and the web page to open.
                    markdown = "# " + title + "\n\nThe guide could not be loaded (" + ex.Message + "). Open it in the browser: " + webUrl;
                }

                // The FlowDocument is built on the UI thread, since WPF documents belong to the
                // thread that creates them.
                Dispatcher.BeginInvoke(new Action(() => box.Document = BuildMarkdownDocument(markdown)));
            });
        }

        private static FlowDocument BuildMarkdownDocument(string markdown)
        {
            var document = new FlowDocument();
            // CRLF becomes LF before splitting. Blank lines are dropped, so spacing comes only
            // from paragraph margins.
            foreach (string raw in (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                // The heading level is the count of leading # characters, with or without a space
                // after them; headings get a 10-unit top margin and other lines get 2.
                int level = line.TakeWhile(c => c == '#').Count();
                var paragraph = new Paragraph { Margin = new Thickness(0, level > 0 ? 10 : 2, 0, 2) };
                if (level > 0)
                {
                    paragraph.Inlines.Add(new Bold(new Run(line.Substring(level).Trim())));
                    // The size is 20 minus 2 per level, never below 13: # is 18, ## is 16, ### is
                    // 14, and deeper levels are 13.
                    paragraph.FontSize = Math.Max(13, 20 - 2 * level);
                }
                else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                {
                    // A bullet needs its marker followed by a space, and the two marker characters
                    // are replaced by a bullet sign. Any other inline markdown stays as literal
                    // text.
                    paragraph.Inlines.Add(new Run("\u2022 " + line.Substring(2)));
                }
                else
                {
                    paragraph.Inlines.Add(new Run(line));
                }

                document.Blocks.Add(paragraph);
            }

            return document;
        }

        private void SimHubGuideAnalysisTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as combo boxes, so
            // only the tab control's own changes act here.
            if (!ReferenceEquals(e.OriginalSource, SimHubGuideAnalysisTabs))
                return;
            RefreshSimHubAnalysisActionPanel();
            EnsureOnlineDocsForSelectedSimHubHelperTab(false);
        }

        /// <summary>
        /// The profile path of the selected analysis tab, or empty.
        /// </summary>
        private string GetSelectedProfileAnalysisPath()
        {
            object selected = SimHubGuideAnalysisTabs == null ? null : SimHubGuideAnalysisTabs.SelectedItem;
            // This is a reverse lookup by reference; the guide tabs are not in the map, so they
            // give an empty path.
            return _simHubProfileAnalysisTabsByPath.Where(p => ReferenceEquals(p.Value, selected)).Select(p => p.Key).FirstOrDefault() ?? string.Empty;
        }

        private void SimHubAnalysisReanalyzeActiveButton_Click(object sender, RoutedEventArgs e)
        {
            // With a guide tab selected, an empty path is passed on as is; a null result only sets
            // the status message.
            string path = GetSelectedProfileAnalysisPath();
            SimHubProfileAnalysisResult analysis = AnalyzeSimHubChannelsProfileResult(path);
            if (analysis == null)
            {
                MappingStatusText.Text = "The profile could not be read again: " + path;
                return;
            }

            // Results are stored under the result's ProfilePath, which the case-insensitive
            // dictionaries match regardless of casing. The re-read profile also becomes the latest
            // one, which the footer's analyse button counts.
            _simHubProfileAnalysisResultsByPath[analysis.ProfilePath] = analysis;
            _latestSimHubProfilePath = analysis.ProfilePath;
            _latestSimHubProfileAnalysisText = analysis.ReportText;
            AddOrRefreshSimHubProfileAnalysisTab(analysis);
        }

        private void SimHubAnalysisCloseActiveButton_Click(object sender, RoutedEventArgs e)
        {
            CloseSimHubProfileAnalysisTab(GetSelectedProfileAnalysisPath());
        }

        private void AnalysisTabCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button's Tag holds the profile path. Marking the click handled stops it
            // from bubbling to handlers further up the tab.
            CloseSimHubProfileAnalysisTab((sender as FrameworkElement)?.Tag as string);
            e.Handled = true;
        }

        private void CloseSimHubProfileAnalysisTab(string profilePath)
        {
            TabItem tab;
            // A blank or unknown path does nothing.
            if (string.IsNullOrWhiteSpace(profilePath) || !_simHubProfileAnalysisTabsByPath.TryGetValue(profilePath, out tab))
                return;

            // The tab, its result and its place in the order list are removed together, so none of
            // them still points at a closed tab.
            SimHubGuideAnalysisTabs.Items.Remove(tab);
            _simHubProfileAnalysisTabsByPath.Remove(profilePath);
            _simHubProfileAnalysisResultsByPath.Remove(profilePath);
            _simHubProfileAnalysisPathOrder.RemoveAll(p => string.Equals(p, profilePath, StringComparison.OrdinalIgnoreCase));
            // If the closed profile was the latest one, the latest path and report text are
            // cleared as well.
            if (string.Equals(_latestSimHubProfilePath, profilePath, StringComparison.OrdinalIgnoreCase))
            {
                _latestSimHubProfilePath = string.Empty;
                _latestSimHubProfileAnalysisText = string.Empty;
            }

            // The selection is fixed first, so the action panel reads the tab that is now
            // selected.
            RefreshSimHubAnalysisTabsVisibility();
            RefreshSimHubAnalysisActionPanel();
            RefreshSimHubHelperFooterButtonState();
        }

        /// <summary>
        /// Keeps a tab selected: when the selected analysis tab is gone, the guide tab is shown.
        /// </summary>
        private void RefreshSimHubAnalysisTabsVisibility()
        {
            // No selection, or a selected tab that is no longer in Items, sends the selection back
            // to the main guide tab.
            if (SimHubGuideAnalysisTabs != null && (SimHubGuideAnalysisTabs.SelectedItem == null || !SimHubGuideAnalysisTabs.Items.Contains(SimHubGuideAnalysisTabs.SelectedItem)))
                SimHubGuideAnalysisTabs.SelectedItem = SimHubGuideTab;
        }

        /// <summary>
        /// Re-analyze and Close act on an analysis tab, so they show only while one is selected.
        /// </summary>
        private void RefreshSimHubAnalysisActionPanel()
        {
            if (SimHubAnalysisActionPanel != null)
                SimHubAnalysisActionPanel.Visibility = GetSelectedProfileAnalysisPath().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Generating needs a saved mapping; analysing needs a saved mapping or a known profile; the
        /// profile folder button needs the folder.
        /// </summary>
        private void RefreshSimHubHelperFooterButtonState()
        {
            // Each button is null-checked. A mapping counts only when its CSV path is set and the
            // file exists.
            string csvPath = GetLatestCompletedMappingCsvPath();
            bool hasMapping = !string.IsNullOrWhiteSpace(csvPath) && File.Exists(csvPath);
            if (SimHubGuideFooterGenerateProfileButton != null)
                SimHubGuideFooterGenerateProfileButton.IsEnabled = hasMapping;
            if (SimHubGuideFooterAnalyzeProfileButton != null)
                SimHubGuideFooterAnalyzeProfileButton.IsEnabled = hasMapping || !string.IsNullOrWhiteSpace(_latestSimHubProfilePath);
            if (SimHubGuideFooterOpenProfileFolderButton != null)
                SimHubGuideFooterOpenProfileFolderButton.IsEnabled = Directory.Exists(GetSimHubEvlerenExportFolderPath());
        }

        private static void AddAnalysisText(StackPanel panel, string text, string hexColor, bool emphasis)
        {
            // A null colour falls back to the default text colour that the other analysis rows
            // also use.
            panel.Children.Add(new TextBlock
            {
                Text = text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                Foreground = EvlerenUiBrushes.BrushFromHex(hexColor ?? "#FFDDDDDD"),
                FontWeight = emphasis ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 2, 0, 2),
            });
        }

        private static void AddAnalysisTitle(StackPanel panel, string title)
        {
            panel.Children.Add(new TextBlock
            {
                Text = title ?? string.Empty,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = EvlerenUiBrushes.BrushFromHex("#FFD7C17A"),
                Margin = new Thickness(0, 12, 0, 4),
            });
        }

        private static void AddAnalysisPill(StackPanel panel, string label, string text, string hexColor)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // The label sits in a rounded, coloured border with black text, and the description
            // follows on the same row.
            row.Children.Add(new Border
            {
                Background = EvlerenUiBrushes.BrushFromHex(hexColor),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = label ?? string.Empty, Foreground = Brushes.Black, FontWeight = FontWeights.SemiBold },
            });
            row.Children.Add(new TextBlock { Text = text ?? string.Empty, Foreground = EvlerenUiBrushes.BrushFromHex("#FFDDDDDD"), VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(row);
        }

        private static void AddAnalysisIssue(StackPanel panel, string kind, string text, string hexColor)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The kind tag has a fixed width of 70 and is docked left, so the text of every issue
            // row starts at the same place and wraps beside it.
            var tag = new TextBlock { Text = (kind ?? string.Empty) + ":", Width = 70, Foreground = EvlerenUiBrushes.BrushFromHex(hexColor), FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(tag, Dock.Left);
            row.Children.Add(tag);
            row.Children.Add(new TextBlock { Text = text ?? string.Empty, TextWrapping = TextWrapping.Wrap, Foreground = EvlerenUiBrushes.BrushFromHex("#FFDDDDDD") });
            panel.Children.Add(row);
        }

        /// <summary>
        /// The profile's routing as a fixed-width table: one row per effect and spatialization, one
        /// column per channel with its level ("." for off).
        /// </summary>
        private static void AddAnalysisSpatializationMatrix(StackPanel panel, SimHubProfileAnalysisResult analysis)
        {
            // A null analysis or a null row list counts as no rows and shows a note instead of a
            // table.
            var rows = (analysis == null ? null : analysis.RoutingRows) ?? new List<SimHubProfileMatrixRow>();
            if (rows.Count == 0)
            {
                AddAnalysisText(panel, "No routed effects in this profile.", null, false);
                return;
            }

            // The column count is the highest channel number in any row, with a minimum of 2. Rows
            // with channels {1, 3} and {2} give three columns, and a row with only channel 1 gives
            // two.
            int channels = Math.Max(2, rows.SelectMany(r => r.ChannelLevels.Keys).DefaultIfEmpty(2).Max());
            var sb = new StringBuilder();
            // The effect column is 40 characters wide, and each channel column is 6 characters,
            // right-aligned.
            sb.Append("Effect".PadRight(40));
            for (int channel = 1; channel <= channels; channel++)
                sb.Append(("Ch" + channel.ToString(CultureInfo.InvariantCulture)).PadLeft(6));
            // Rows are sorted by effect, then by spatialization, both case-insensitively.
            foreach (SimHubProfileMatrixRow row in rows.OrderBy(r => r.Effect, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Spatialization, StringComparer.OrdinalIgnoreCase))
            {
                string name = row.Effect + (string.IsNullOrWhiteSpace(row.Spatialization) ? string.Empty : " ::: " + row.Spatialization);
                sb.AppendLine();
                // Names longer than 39 characters are cut to 39, which leaves at least one space
                // before the first channel column.
                sb.Append((name.Length > 39 ? name.Substring(0, 39) : name).PadRight(40));
                for (int channel = 1; channel <= channels; channel++)
                {
                    int level = row.LevelForChannel(channel);
                    // A level of 0 or less shows as a dot; level 80 on channel 2 prints
                    // right-aligned in that column.
                    sb.Append((level > 0 ? level.ToString(CultureInfo.InvariantCulture) : ".").PadLeft(6));
                }
            }

            panel.Children.Add(new TextBlock
            {
                Text = sb.ToString(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = EvlerenUiBrushes.BrushFromHex("#FFDDDDDD"),
            });
        }
    }
}
