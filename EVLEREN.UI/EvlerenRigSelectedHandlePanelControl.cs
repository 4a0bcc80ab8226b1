/*
 * Builds four hidden advanced-setting rows inside its own content, and passes on the input events
 * of those rows and of the panel parts the host assigns through its properties. Each part setter
 * first unhooks this control's handlers from the part it held, then hooks them to the new part, so
 * reassigning or clearing a part leaves no stale subscription. Every handler only re-raises one
 * public event with the original sender, so all value parsing and state stay with the host. The
 * four advanced rows share one set of three events, and the host tells the rows apart by comparing
 * the sender with each row's box or slider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVLEREN.UI
{
    /// <summary>
    /// The selected-handle panel's advanced section (up to four rows of label, value box, slider and
    /// hint), and the event hub of the panel parts the host names and hands in: the selection panel,
    /// the primary and secondary value boxes and sliders, the TC fallback check and the advanced
    /// expander, set by the host once its layout is built. Events are raised with the part as
    /// sender.
    /// </summary>
    public class EvlerenRigSelectedHandlePanelControl : ContentControl
    {
        /// <summary>
        /// Each field holds the part that is attached now. Each setter reads the old value here
        /// before overwriting it, and that is how detaching finds the element that carries the
        /// handlers.
        /// </summary>
        private FrameworkElement _selectionPanel;
        private TextBox _primaryText;
        private TextBox _secondaryText;
        private Slider _primarySlider;
        private Slider _secondarySlider;
        private ToggleButton _tcFallbackCheck;
        private Expander _advancedExpander;

        public EvlerenRigSelectedHandlePanelControl()
        {
            // The stack must exist before the AdvancedRow calls below, because each call appends
            // its row to this stack. The empty-state text is added first, so it stays above rows
            // one to four.
            AdvancedContentPanelTarget = new StackPanel();
            AdvancedEmptyTextTarget = new TextBlock { Text = "No more settings for this handle.", TextWrapping = TextWrapping.Wrap };
            AdvancedContentPanelTarget.Children.Add(AdvancedEmptyTextTarget);
            // The rows are built in order one to four, so their order in the stack matches their
            // numbers. The out parameters hand back each row's parts so that the Target properties
            // can expose them one by one.
            AdvancedRow1Target = AdvancedRow(out TextBlock label1, out TextBox value1, out Slider slider1, out TextBlock hint1);
            AdvancedRow2Target = AdvancedRow(out TextBlock label2, out TextBox value2, out Slider slider2, out TextBlock hint2);
            AdvancedRow3Target = AdvancedRow(out TextBlock label3, out TextBox value3, out Slider slider3, out TextBlock hint3);
            AdvancedRow4Target = AdvancedRow(out TextBlock label4, out TextBox value4, out Slider slider4, out TextBlock hint4);
            AdvancedLabel1Target = label1; AdvancedValue1Target = value1; AdvancedSlider1Target = slider1; AdvancedHint1Target = hint1;
            AdvancedLabel2Target = label2; AdvancedValue2Target = value2; AdvancedSlider2Target = slider2; AdvancedHint2Target = hint2;
            AdvancedLabel3Target = label3; AdvancedValue3Target = value3; AdvancedSlider3Target = slider3; AdvancedHint3Target = hint3;
            AdvancedLabel4Target = label4; AdvancedValue4Target = value4; AdvancedSlider4Target = slider4; AdvancedHint4Target = hint4;
            Content = AdvancedContentPanelTarget;
        }

        /// <summary>
        /// Forwarded from the assigned selection panel. Nothing is raised until the host sets
        /// SelectionPanel.
        /// </summary>
        public event MouseButtonEventHandler SelectionPanelPreviewMouseDown;

        public event MouseEventHandler SelectionPanelMouseEnter;

        public event RoutedEventHandler TcFallbackClicked;

        public event RoutedEventHandler PrimaryTextLostFocus;

        public event KeyEventHandler PrimaryTextKeyDown;

        public event RoutedPropertyChangedEventHandler<double> PrimarySliderValueChanged;

        public event RoutedEventHandler SecondaryTextLostFocus;

        public event KeyEventHandler SecondaryTextKeyDown;

        public event RoutedPropertyChangedEventHandler<double> SecondarySliderValueChanged;

        /// <summary>
        /// Raised both when the expander opens and when it closes. The arguments do not say which,
        /// so a handler has to read the state of the sender expander.
        /// </summary>
        public event RoutedEventHandler AdvancedExpanderExpandedCollapsed;

        /// <summary>
        /// Shared by all four advanced value boxes. The sender is the row's TextBox, which the host
        /// matches against AdvancedValue1Target to AdvancedValue4Target.
        /// </summary>
        public event RoutedEventHandler AdvancedTextLostFocus;

        public event KeyEventHandler AdvancedTextKeyDown;

        /// <summary>
        /// Shared by all four advanced sliders, each of which runs from 0 to 1 unless the host
        /// changes it. The sender identifies the row.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> AdvancedSliderValueChanged;

        /// <summary>
        /// Not raised by the panel: the host installs its own wheel handling on every panel input.
        /// </summary>
        public event MouseWheelEventHandler PanelSliderPreviewMouseWheel
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Raised for the primary and secondary sliders; the host wires the advanced sliders itself.
        /// </summary>
        public event MouseButtonEventHandler PanelSliderPreviewMouseLeftButtonDown;

        /// <summary>
        /// Like the button-down event, the button-up, lost-capture and double-click events come
        /// from both the primary and the secondary slider through one handler each. The sender is
        /// the only way to tell which slider raised them.
        /// </summary>
        public event MouseButtonEventHandler PanelSliderPreviewMouseLeftButtonUp;

        public event MouseEventHandler PanelSliderLostMouseCapture;

        public event MouseButtonEventHandler PanelSliderPreviewMouseDoubleClick;

        /// <summary>
        /// Every part setter has the same shape: it calls an attach method with the old and new
        /// values, then overwrites the field. Assigning the same instance again removes the
        /// handlers and then adds them back, so there is still only one subscription. Assigning
        /// null only detaches the old part.
        /// </summary>
        public FrameworkElement SelectionPanel
        {
            get => _selectionPanel;
            set
            {
                AttachSelectionPanel(_selectionPanel, value);
                _selectionPanel = value;
            }
        }

        public TextBox PrimaryText
        {
            get => _primaryText;
            set
            {
                // Passing true selects the primary handlers, so this box's input surfaces as the
                // PrimaryText events rather than the SecondaryText events.
                AttachText(_primaryText, value, true);
                _primaryText = value;
            }
        }

        public TextBox SecondaryText
        {
            get => _secondaryText;
            set
            {
                AttachText(_secondaryText, value, false);
                _secondaryText = value;
            }
        }

        public Slider PrimarySlider
        {
            get => _primarySlider;
            set
            {
                AttachSlider(_primarySlider, value, true);
                _primarySlider = value;
            }
        }

        public Slider SecondarySlider
        {
            get => _secondarySlider;
            set
            {
                AttachSlider(_secondarySlider, value, false);
                _secondarySlider = value;
            }
        }

        public ToggleButton TcFallbackCheck
        {
            get => _tcFallbackCheck;
            set
            {
                AttachTcFallback(_tcFallbackCheck, value);
                _tcFallbackCheck = value;
            }
        }

        public Expander AdvancedExpander
        {
            get => _advancedExpander;
            set
            {
                AttachExpander(_advancedExpander, value);
                _advancedExpander = value;
            }
        }

        /// <summary>
        /// These are created once in the constructor and are read-only. The host changes the rows'
        /// text, values and visibility through these references, but it cannot replace the
        /// elements.
        /// </summary>
        public StackPanel AdvancedContentPanelTarget { get; }

        public TextBlock AdvancedEmptyTextTarget { get; }

        public DockPanel AdvancedRow1Target { get; }

        public TextBlock AdvancedLabel1Target { get; }

        public TextBox AdvancedValue1Target { get; }

        public Slider AdvancedSlider1Target { get; }

        public TextBlock AdvancedHint1Target { get; }

        public DockPanel AdvancedRow2Target { get; }

        public TextBlock AdvancedLabel2Target { get; }

        public TextBox AdvancedValue2Target { get; }

        public Slider AdvancedSlider2Target { get; }

        public TextBlock AdvancedHint2Target { get; }

        public DockPanel AdvancedRow3Target { get; }

        public TextBlock AdvancedLabel3Target { get; }

        public TextBox AdvancedValue3Target { get; }

        public Slider AdvancedSlider3Target { get; }

        public TextBlock AdvancedHint3Target { get; }

        public DockPanel AdvancedRow4Target { get; }

        public TextBlock AdvancedLabel4Target { get; }

        public TextBox AdvancedValue4Target { get; }

        public Slider AdvancedSlider4Target { get; }

        public TextBlock AdvancedHint4Target { get; }

        /// <summary>
        /// Creates one row, wires its box and slider to the shared advanced events, appends the row
        /// to AdvancedContentPanelTarget and returns it. AdvancedContentPanelTarget must already be
        /// set when this runs.
        /// </summary>
        private DockPanel AdvancedRow(out TextBlock label, out TextBox value, out Slider slider, out TextBlock hint)
        {
            label = new TextBlock { Width = 150, VerticalAlignment = VerticalAlignment.Center };
            value = new TextBox { Width = 60, Margin = new Thickness(4, 0, 4, 0) };
            slider = new Slider { Minimum = 0.0, Maximum = 1.0, VerticalAlignment = VerticalAlignment.Center };
            hint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = 0.8 };
            // The lambdas read the event fields at the moment of raising, so handlers subscribed
            // after construction are still reached. These subscriptions are never removed; they
            // live as long as the row does.
            value.LostFocus += (s, e) => AdvancedTextLostFocus?.Invoke(s, e);
            value.KeyDown += (s, e) => AdvancedTextKeyDown?.Invoke(s, e);
            slider.ValueChanged += (s, e) => AdvancedSliderValueChanged?.Invoke(s, e);
            // Rows start collapsed, so only the empty-state text shows until the host makes a row
            // visible.
            var row = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
            // The docking order matters. The label and the value box take the left edge at full
            // height, then the hint takes the bottom of the remaining width. The slider is added
            // last, so it fills what is left, because a DockPanel fills with its last child by
            // default. If the slider were added earlier it would dock left instead of stretching.
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(value, Dock.Left);
            DockPanel.SetDock(hint, Dock.Bottom);
            row.Children.Add(label);
            row.Children.Add(value);
            row.Children.Add(hint);
            row.Children.Add(slider);
            AdvancedContentPanelTarget.Children.Add(row);
            return row;
        }

        /// <summary>
        /// The parameters are typed as object, so a null old or new part fails the type test and is
        /// skipped. Every attach method follows the same pattern.
        /// </summary>
        private void AttachSelectionPanel(object oldPart, object newPart)
        {
            if (oldPart is FrameworkElement old)
            {
                old.PreviewMouseDown -= SelectionPanel_PreviewMouseDown;
                old.MouseEnter -= SelectionPanel_MouseEnter;
            }

            if (newPart is FrameworkElement part)
            {
                part.PreviewMouseDown += SelectionPanel_PreviewMouseDown;
                part.MouseEnter += SelectionPanel_MouseEnter;
            }
        }

        private void AttachText(object oldPart, object newPart, bool primary)
        {
            // The handler pair is chosen before detaching, so the old box loses exactly the
            // handlers it was given for the same role. Method-group delegates on this instance
            // compare equal, which is what lets the -= calls remove them.
            KeyEventHandler keyDown = primary ? (KeyEventHandler)PrimaryText_KeyDown : SecondaryText_KeyDown;
            RoutedEventHandler lostFocus = primary ? (RoutedEventHandler)PrimaryText_LostFocus : SecondaryText_LostFocus;
            if (oldPart is TextBox old)
            {
                old.KeyDown -= keyDown;
                old.LostFocus -= lostFocus;
            }

            if (newPart is TextBox part)
            {
                part.KeyDown += keyDown;
                part.LostFocus += lostFocus;
            }
        }

        private void AttachSlider(object oldPart, object newPart, bool primary)
        {
            // Only ValueChanged differs between the primary and secondary roles; the four mouse
            // handlers are shared. One Slider assigned to both roles therefore gets each mouse
            // handler twice and raises each mouse event twice.
            RoutedPropertyChangedEventHandler<double> valueChanged = primary
                ? (RoutedPropertyChangedEventHandler<double>)PrimarySlider_ValueChanged
                : SecondarySlider_ValueChanged;
            if (oldPart is Slider old)
            {
                old.ValueChanged -= valueChanged;
                old.PreviewMouseLeftButtonDown -= PanelSlider_PreviewMouseLeftButtonDown;
                old.PreviewMouseLeftButtonUp -= PanelSlider_PreviewMouseLeftButtonUp;
                old.LostMouseCapture -= PanelSlider_LostMouseCapture;
                old.PreviewMouseDoubleClick -= PanelSlider_PreviewMouseDoubleClick;
            }

            if (newPart is Slider part)
            {
                part.ValueChanged += valueChanged;
                part.PreviewMouseLeftButtonDown += PanelSlider_PreviewMouseLeftButtonDown;
                part.PreviewMouseLeftButtonUp += PanelSlider_PreviewMouseLeftButtonUp;
                part.LostMouseCapture += PanelSlider_LostMouseCapture;
                part.PreviewMouseDoubleClick += PanelSlider_PreviewMouseDoubleClick;
            }
        }

        /// <summary>
        /// This listens to Click, not to Checked or Unchecked. Setting IsChecked from code raises
        /// no Click, so the host can update the check without getting its own change back as an
        /// event.
        /// </summary>
        private void AttachTcFallback(object oldPart, object newPart)
        {
            if (oldPart is ToggleButton old)
                old.Click -= TcFallback_Click;
            if (newPart is ToggleButton part)
                part.Click += TcFallback_Click;
        }

        /// <summary>
        /// Expanded and Collapsed both go to one handler, which feeds
        /// AdvancedExpanderExpandedCollapsed.
        /// </summary>
        private void AttachExpander(object oldPart, object newPart)
        {
            if (oldPart is Expander old)
            {
                old.Expanded -= Expander_ExpandedCollapsed;
                old.Collapsed -= Expander_ExpandedCollapsed;
            }

            if (newPart is Expander part)
            {
                part.Expanded += Expander_ExpandedCollapsed;
                part.Collapsed += Expander_ExpandedCollapsed;
            }
        }

        /// <summary>
        /// Each forwarder passes the sender and arguments through unchanged. With no subscriber,
        /// the null-conditional invoke does nothing here, while the routed event goes on as usual
        /// and setting Handled is left to subscribers.
        /// </summary>
        private void SelectionPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e) => SelectionPanelPreviewMouseDown?.Invoke(sender, e);

        private void SelectionPanel_MouseEnter(object sender, MouseEventArgs e) => SelectionPanelMouseEnter?.Invoke(sender, e);

        private void PrimaryText_KeyDown(object sender, KeyEventArgs e) => PrimaryTextKeyDown?.Invoke(sender, e);

        private void PrimaryText_LostFocus(object sender, RoutedEventArgs e) => PrimaryTextLostFocus?.Invoke(sender, e);

        private void SecondaryText_KeyDown(object sender, KeyEventArgs e) => SecondaryTextKeyDown?.Invoke(sender, e);

        private void SecondaryText_LostFocus(object sender, RoutedEventArgs e) => SecondaryTextLostFocus?.Invoke(sender, e);

        private void PrimarySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => PrimarySliderValueChanged?.Invoke(sender, e);

        private void SecondarySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => SecondarySliderValueChanged?.Invoke(sender, e);

        private void PanelSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => PanelSliderPreviewMouseLeftButtonDown?.Invoke(sender, e);

        private void PanelSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => PanelSliderPreviewMouseLeftButtonUp?.Invoke(sender, e);

        private void PanelSlider_LostMouseCapture(object sender, MouseEventArgs e) => PanelSliderLostMouseCapture?.Invoke(sender, e);

        private void PanelSlider_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e) => PanelSliderPreviewMouseDoubleClick?.Invoke(sender, e);

        private void TcFallback_Click(object sender, RoutedEventArgs e) => TcFallbackClicked?.Invoke(sender, e);

        private void Expander_ExpandedCollapsed(object sender, RoutedEventArgs e) => AdvancedExpanderExpandedCollapsed?.Invoke(sender, e);
    }
}
