/*
 * Holds the settings screen's shared view state and several separate helpers. One group of
 * reflection and JSON helpers turns live objects and saved ShakeIt effect maps into text lines for
 * a plugin overview read-out. Each of these helpers caps how many members or items it emits. The
 * Setup Assistant is looked for beside the plugin, then in the host's folder, and only then asked
 * for with a file dialog; launching it first looks for a running copy and raises that copy's
 * window. The remaining handlers clamp and commit the global gain, wire double-click resets onto
 * slider thumbs once the sliders load, and stop the mouse wheel from scrolling the page over the
 * FOV inputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using EVLEREN.Core.Setup;
using EVLEREN.UI;
using Newtonsoft.Json.Linq;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        private const string RigOverviewDefaultStatusHintText = "Click a shaker zone to tune it. Right-click a mapped shaker to test it.";
        private const string RigDetailStatusHintText = "Drag a handle to tune. Right-click to go back.";
        private const double BelgianAnthemGapSeconds = 0.12;
        /// <summary>
        /// Serves twice: as the file name looked for on disk and, with its extension removed, as
        /// the process name used to find a copy that is already running.
        /// </summary>
        private const string SetupAssistantExecutableName = "EVLEREN.SetupAssistant.exe";

        private bool _rigFovViewVisible;
        private EvlerenRigOverviewControl _sharedRigOverview;
        private bool _sharedRigOverviewInstallAttempted;
        private EvlerenRigFovControl _sharedRigFov;
        private bool _sharedRigFovInstallAttempted;
        private EvlerenRigDetailControl _sharedRigDetail;
        private bool _sharedRigDetailInstallAttempted;
        private bool _sharedRigFovOwnershipHandoffApplied;
        private bool _sharedPluginRootWarmupProbeStarted;
        private bool _sharedPluginRootEventBridgeInstalled;
        private bool _sharedOverviewFloatingHintVisible;
        private bool _rigRightClickResetQueued;
        private bool _rigFovInputSurfaceCarrierHandlersInstalled;
        private bool _rigFovSyncingSecondaryDiagonalFromDefault;
        private bool _rigFovVisualUpdateQueued;
        private bool _rigFovEyeDragActive;
        private double _rigFovEyeDragStartX;
        private double _rigFovEyeDragStartDistanceCm;
        private bool _rigD6UpdatingSlider;
        private bool _rigD6Dragging;
        private Button _rigD6DragButton;
        private Point _rigD6DragStart;
        private bool _rigD7PanelSliderTrackStepping;
        private bool _rigD7ConfiguringAdvancedPanel;
        private bool _rigD7RefreshingBindingTargets;
        private bool _rigD7Syncing;
        private bool _rigD7AdvancedSliderNudging;
        private bool _rigD7AdvancedExactTextCommit;
        private DispatcherTimer _rigD7PanelSliderRepeatTimer;
        private Slider _rigD7PanelSliderRepeatSlider;
        private int _rigD7PanelSliderRepeatDirection;
        private Slider _rigD7PanelLastClickSlider;
        private Point _rigD7PanelLastClickPosition;
        private Slider _rigD7ThumbLastClickSlider;
        private DispatcherTimer _rigD7ProfileStripAutosaveSettleTimer;
        private Button _selectedRigZoneButton;
        private int _anthemClickCount;
        private RigTestPulseRequest _lastRigTestPulseRequest;
        /// <summary>
        /// Starts at -1 so the first wheel event is never taken for a repeat of an earlier one.
        /// </summary>
        private int _rigD7GlobalGainRailLastWheelTimestamp = -1;
        /// <summary>
        /// Empty until a path is found or chosen. Once set, it is the first candidate tried on
        /// every later lookup.
        /// </summary>
        private string _setupAssistantExecutablePath = string.Empty;
        // Static, so a cancelled prompt holds for the whole host session, even on a rebuilt screen.
        private static bool _setupAssistantPromptDeclined;

        // The premium toast builds its own expandable panel and collapse button.
        private FrameworkElement StPremiumToastExpandedPanelTarget => StPremiumToastPanel?.ExpandedPanelTarget;

        /// <summary>
        /// Like the expanded panel target, this reads through StPremiumToastPanel and is null while
        /// that panel is null.
        /// </summary>
        private Button StPremiumToastCollapseButtonTarget => StPremiumToastPanel?.CollapseButtonTarget;

        /// <summary>
        /// Hands the selected-handle panel the parts it raises events for.
        /// </summary>
        private void ConnectRigSelectedHandlePanelParts()
        {
            // These are plain assignments of this screen's own controls, so calling the method
            // again only hands over the same seven controls again.
            RigSelectedHandlePanel.SelectionPanel = RigD6SelectionPanel;
            RigSelectedHandlePanel.PrimaryText = RigD6SelectedValue;
            RigSelectedHandlePanel.SecondaryText = RigD6SelectedValue2;
            RigSelectedHandlePanel.PrimarySlider = RigD6PrototypeSlider;
            RigSelectedHandlePanel.SecondarySlider = RigD6PrototypeSlider2;
            RigSelectedHandlePanel.TcFallbackCheck = RigD7TcFallbackCheck;
            RigSelectedHandlePanel.AdvancedExpander = RigD7AdvancedExpander;
        }

        /// <summary>
        /// Windows may refuse to move the foreground to another process and then returns false. The
        /// launcher ignores that result and shows its "brought to the front" hint either way.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Instance fields and readable properties, public or not, at most max of them. Values that
        /// throw when read are left out.
        /// </summary>
        private static IEnumerable<NamedObjectForPluginOverview> EnumerateManualSimHubAllInstanceMembersForPluginOverview(object value, int max)
        {
            // Callers always get a list back, never null; it is empty for a null value or a
            // non-positive max.
            var list = new List<NamedObjectForPluginOverview>();
            if (value == null || max <= 0)
                return list;

            // Non-public members are included. Because of that, an auto-property can show up
            // twice: once under its own name and once as its compiler-generated backing field.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = value.GetType();
            // Properties come before fields. With a small max, the fields can therefore be cut off
            // entirely.
            foreach (MemberInfo member in type.GetProperties(flags).Cast<MemberInfo>().Concat(type.GetFields(flags)))
            {
                // The cap is checked before each member is read, so the list never holds more than
                // max entries.
                if (list.Count >= max)
                    break;
                // Each member gets its own try, so a getter that throws drops only that member and
                // the loop carries on.
                try
                {
                    var property = member as PropertyInfo;
                    // Write-only properties and indexers are skipped, because they cannot be read
                    // without arguments.
                    if (property != null && (!property.CanRead || property.GetIndexParameters().Length > 0))
                        continue;
                    object memberValue = property != null ? property.GetValue(value, null) : ((FieldInfo)member).GetValue(value);
                    list.Add(new NamedObjectForPluginOverview(member.Name, memberValue));
                }
                catch
                {
                }
            }

            return list;
        }

        /// <summary>
        /// One line per item of a collection-like value, at most max lines.
        /// </summary>
        private static void AppendManualSimHubCollectionItemHintsForPluginOverview(List<string> lines, string path, object value, int max)
        {
            // A string is IEnumerable of its chars, so it is excluded here and is not listed
            // character by character.
            if (lines == null || !(value is IEnumerable) || value is string)
                return;

            // Path and item name are joined with no separator, so the text between them is
            // whatever the item's Name supplies.
            foreach (NamedObjectForPluginOverview item in EnumerateManualSimHubLiveProbeChildrenForPluginOverview(value, max, true))
                lines.Add("- " + path + item.Name + " = " + DescribeManualSimHubProbeObjectForPluginOverview(item.Value));
        }

        private static void AppendManualSimHubSimpleMemberSnapshotForPluginOverview(List<string> lines, string path, object value, string prefix, int max)
        {
            if (lines == null)
                return;

            // The sequence is materialised once, so it can be counted and then walked without
            // being read from the object again.
            var members = EnumerateManualSimHubAllInstanceMembersForPluginOverview(value, max).ToList();
            if (members.Count == 0)
            {
                // A null value also ends up here, since the enumerator returns an empty list for
                // it.
                lines.Add((prefix ?? string.Empty) + path + " = <no members>");
                return;
            }

            foreach (NamedObjectForPluginOverview member in members)
                lines.Add((prefix ?? string.Empty) + path + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(member.Name) + " = " + DescribeManualSimHubProbeObjectForPluginOverview(member.Value));
        }

        /// <summary>
        /// The type of a sound output manager, its plain members, and the items of its collections.
        /// </summary>
        private static void AppendManualSimHubSoundOutputManagerShapeForPluginOverview(List<string> lines, string path, object value)
        {
            if (lines == null || value == null)
                return;

            lines.Add("SoundOutputManager " + path + " : " + SafeTypeNameForManualProbe(value));
            // At most 60 members are read from the manager.
            foreach (NamedObjectForPluginOverview member in EnumerateManualSimHubAllInstanceMembersForPluginOverview(value, 60))
            {
                string memberPath = path + "." + SanitizeManualSimHubProbePathTokenForPluginOverview(member.Name);
                // Each collection member expands into up to 12 item lines starting with "- ".
                // Plain members get one line indented two spaces under the header.
                if (member.Value is IEnumerable && !(member.Value is string))
                    AppendManualSimHubCollectionItemHintsForPluginOverview(lines, memberPath, member.Value, 12);
                else
                    lines.Add("  " + memberPath + " = " + DescribeManualSimHubProbeObjectForPluginOverview(member.Value));
            }
        }

        /// <summary>
        /// Puts the prefix before the first line and lines the following ones up under it.
        /// </summary>
        private static string IndentManualProbeMultilineForPluginOverview(string text, string prefix)
        {
            string lead = prefix ?? string.Empty;
            // CRLF is first turned into LF so a Windows line break splits only once. For example,
            // text "a\nb" with prefix "x: " gives "x: a" and then "   b", padded with three spaces
            // to the prefix's width. Null text gives the prefix alone.
            string[] parts = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            string pad = new string(' ', lead.Length);
            return string.Join(Environment.NewLine, parts.Select((line, index) => (index == 0 ? lead : pad) + line));
        }

        /// <summary>
        /// Labels of the effects a saved ShakeIt EffectToChannelsMapStore routes to a 1-based channel,
        /// in the same form as the live read-out.
        /// </summary>
        private static List<string> ReadSimHubEffectMapLabelsForPluginOverview(JObject store, int channel)
        {
            var labels = new List<string>();
            if (store == null || channel <= 0)
                return labels;

            // Each top-level property of the store is one effect, keyed by its raw name.
            foreach (JProperty effectNode in store.Properties())
            {
                var entry = effectNode.Value as JObject;
                string effect = SimHubProfileText.HumanizeSimHubEffectName(effectNode.Name);
                // An effect is skipped when its value is not an object, when it is on the ignore
                // list, or when it is disabled. A missing IsEnabled counts as enabled, because
                // true is passed as the default.
                if (entry == null || SimHubProfileText.IsIgnoredSimHubProfileEffect(effectNode.Name, effect)
                    || !ReadSimHubOptionalBooleanForPluginOverview(entry, "IsEnabled", true))
                {
                    continue;
                }

                // A MapsStore directly on the effect is labelled "Default". Any spatialized maps
                // are added next to it.
                string effectMap = entry.Value<string>("MapsStore");
                if (!string.IsNullOrWhiteSpace(effectMap))
                    AddLiveSimHubMapLabelForPluginOverview(labels, effect, "Default", effectMap, channel);

                foreach (JProperty spatialNode in entry.Properties())
                {
                    // Child properties that are not objects, such as the IsEnabled and MapsStore
                    // values themselves, give a null spatial node and are skipped by the check
                    // below.
                    var spatial = spatialNode.Value as JObject;
                    string map = spatial == null ? null : spatial.Value<string>("MapsStore");
                    if (string.IsNullOrWhiteSpace(map) || !ReadSimHubOptionalBooleanForPluginOverview(spatial, "IsEnabled", true))
                        continue;
                    AddLiveSimHubMapLabelForPluginOverview(labels, effect, SimHubProfileText.HumanizeSimHubSpatialization(spatialNode.Name), map, channel);
                }
            }

            // Sorting case-insensitively makes the label order independent of the property order
            // in the JSON.
            labels.Sort(StringComparer.OrdinalIgnoreCase);
            return labels;
        }

        /// <summary>
        /// The level (0 = off) a MapsStore gives a 1-based channel. MapsStore indexes are zero-based;
        /// an enabled entry without a level is at full strength.
        /// </summary>
        private static int ReadSimHubMapsStoreChannelLevelForPluginOverview(string mapsStore, int channel)
        {
            // The first entry whose zero-based ChannelIndex equals channel - 1 decides the result.
            // For example, channel 3 matches index 2. An enabled entry with level 40 gives 40, an
            // enabled entry with level 0 gives 100, and a disabled entry gives 0. With no matching
            // entry the result is 0.
            foreach (SimHubMapEntry entry in SimHubProfileText.ParseSimHubMapsStore(mapsStore))
            {
                if (entry.ChannelIndex == channel - 1)
                    return entry.Enabled ? (entry.Level > 0 ? entry.Level : 100) : 0;
            }

            return 0;
        }

        /// <summary>
        /// The Setup Assistant next to the plugin or in the host's folder; otherwise the user is asked
        /// once where it is, and a cancel is kept for the session. Empty when it is not found or not
        /// chosen.
        /// </summary>
        private string FindOrPromptForSetupAssistantExecutablePath()
        {
            // Candidates are tried in order: the path remembered from an earlier success, then the
            // folder of the assembly holding this control, then the host's base directory.
            var candidates = new[]
            {
                _setupAssistantExecutablePath,
                Path.Combine(Path.GetDirectoryName(typeof(EVLERENSettingsControl).Assembly.Location) ?? string.Empty, SetupAssistantExecutableName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SetupAssistantExecutableName),
            };
            // The first existing file wins and is stored, so later calls find it at once.
            string found = candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
            if (found != null)
                return _setupAssistantExecutablePath = found;
            // After one cancel the dialog is not shown again. Because the flag is static, this
            // holds for every instance of this control.
            if (_setupAssistantPromptDeclined)
                return string.Empty;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Where is the EVLEREN Setup Assistant?",
                Filter = "Setup Assistant|" + SetupAssistantExecutableName + "|Programs|*.exe",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, and only true means a file was picked. Closing
            // the dialog counts as a cancel.
            if (dialog.ShowDialog() == true)
                _setupAssistantExecutablePath = dialog.FileName;
            else
                _setupAssistantPromptDeclined = true;
            // On cancel this returns the value stored before the dialog opened. The caller still
            // checks that value with File.Exists.
            return _setupAssistantExecutablePath;
        }

        /// <summary>
        /// Brings a running Setup Assistant to the front, or starts it.
        /// </summary>
        private void LaunchOrSwitchToSetupAssistant()
        {
            try
            {
                // GetProcessesByName expects the name without ".exe". Processes that have no main
                // window are passed over, because there is nothing to bring forward.
                Process running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SetupAssistantExecutableName))
                    .FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                if (running != null)
                {
                    SetForegroundWindow(running.MainWindowHandle);
                    ShowRigOverviewStatusHint("Setup Assistant brought to the front.", true);
                    return;
                }

                string executablePath = FindOrPromptForSetupAssistantExecutablePath();
                // Existence is checked again here, since the path returned after a cancel may be
                // empty or stale.
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    ShowRigOverviewStatusHint("Setup Assistant : choose helper app", true);
                    return;
                }

                // UseShellExecute starts the program through the Windows shell rather than as a
                // direct child process.
                Process.Start(new ProcessStartInfo { FileName = executablePath, UseShellExecute = true });
                ShowRigOverviewStatusHint("Setup Assistant opened.", true);
            }
            catch (Exception ex)
            {
                // Any failure, from the process lookup or the dialog onward, ends as a status hint
                // rather than an exception.
                ShowRigOverviewStatusHint("Setup Assistant could not be opened: " + ex.Message, true);
            }
        }

        private void CommitD7GlobalGainRailValue(Slider slider, double value)
        {
            try
            {
                var plugin = Plugin;
                if (plugin == null)
                    return;

                // The value is clamped to the slider's range, or to 0..2 when no slider is given.
                // For example, 2.5 on a slider with maximum 2 commits 2.
                double gain = Math.Max(slider != null ? slider.Minimum : 0.0, Math.Min(slider != null ? slider.Maximum : 2.0, value));
                // The gain is written only when it differs by more than 1e-6. The notify and the
                // profile strip refresh below still run every time.
                if (Math.Abs(plugin.GlobalGain - gain) > 0.000001)
                    plugin.GlobalGain = gain;
                plugin.NotifySettingsUiChanged();
                RefreshD7ProfileStripBindings();
            }
            catch { }
        }

        /// <summary>
        /// The panel sliders share one thumb style: a quick double press on the thumb resets the
        /// value. The thumbs exist once the sliders' templates are applied.
        /// </summary>
        private void InstallRigSharedStyleEventHandlers()
        {
            // Only the two prototype sliders of the selected-handle panel get the thumb handlers.
            foreach (Slider slider in new[] { RigD6PrototypeSlider, RigD6PrototypeSlider2 })
            {
                if (slider == null)
                    continue;

                // The handler is declared as null first so the lambda can refer to itself and
                // unsubscribe.
                RoutedEventHandler attach = null;
                attach = (s, e) =>
                {
                    // Unsubscribing first makes this run once per slider, even if Loaded fires
                    // again after the slider is moved in the visual tree.
                    slider.Loaded -= attach;
                    // Applying the template makes sure PART_Track and its thumb exist before they
                    // are looked up. A template without a Track leaves the slider without the
                    // handlers.
                    slider.ApplyTemplate();
                    Thumb thumb = (slider.Template?.FindName("PART_Track", slider) as Track)?.Thumb;
                    if (thumb == null)
                        return;
                    // The thumb carries its slider in Tag, so the two shared handlers can tell
                    // which slider was pressed.
                    thumb.Tag = slider;
                    thumb.PreviewMouseLeftButtonDown += RigD7SharedSliderThumb_PreviewMouseLeftButtonDown;
                    thumb.MouseDoubleClick += RigD7SharedSliderThumb_MouseDoubleClick;
                };
                slider.Loaded += attach;
            }
        }

        /// <summary>
        /// One notch nudges the global gain by the panel step. The preview and the bubbling wheel
        /// event of one turn carry the same timestamp, so the second call is ignored.
        /// </summary>
        private void RigD7GlobalGainRail_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                var slider = sender as Slider;
                // The same timestamp as the last handled event marks the second delivery of one
                // notch, so that delivery is dropped.
                if (slider == null || e == null || e.Timestamp == _rigD7GlobalGainRailLastWheelTimestamp)
                    return;
                _rigD7GlobalGainRailLastWheelTimestamp = e.Timestamp;

                int direction;
                double step;
                string kind;
                // When no nudge applies, the event is left unhandled, so the wheel keeps its
                // normal behaviour.
                if (!RigDetailPanelWheelAdapter.TryGetWheelNudge(e, out direction, out step, out kind))
                    return;

                // The result is rounded to two decimals and then clamped. For example, with a step
                // of 0.05 and direction -1, 1.00 becomes 0.95. At the minimum it stays at the
                // minimum.
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, Math.Round(slider.Value + direction * step, 2)));
                // Marking the event handled stops the slider's own wheel handling and any page
                // scroll from acting on the same notch.
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// While the FOV view is open the wheel over its inputs does not scroll the page.
        /// </summary>
        private void FovIntegratedInput_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // While the FOV view is hidden, the wheel event passes through untouched.
            if (_rigFovViewVisible && e != null)
                e.Handled = true;
        }

        /// <summary>
        /// The output card is read, not navigated: no floating navigation hint over it.
        /// </summary>
        private void RigFovOutputCard_MouseEnter(object sender, MouseEventArgs e)
        {
            ClearRigFloatingNavHintImmediate();
        }

        private void RigFovOutputCard_MouseLeave(object sender, MouseEventArgs e)
        {
            // The hint is cleared on leaving as well as on entering, so none is left over from the
            // card.
            ClearRigFloatingNavHintImmediate();
        }
    }
}
