/*
 * Builds a scalable top view of the rig. Each zone id from the setup catalog becomes a button at
 * fixed design coordinates on a 1280 x 720 canvas inside a uniform Viewbox, alongside an optional
 * FOV button and one shared floating hint. Clicks, right-clicks and hovers wrap the zone's
 * descriptor in interaction args, raise them to the host, then show any hint text that a handler
 * or the hover provider supplies. Pad looks come from three pieces of state: the installed zone
 * set, the layout-selection flag and the side chosen per family. Every place that changes them
 * ends by calling ApplyZoneStates, which repaints all pads from scratch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVLEREN.Core.Setup;

namespace EVLEREN.UI
{
    /// <summary>
    /// Shared top view of the rig: one clickable pad per zone of the rig setup catalog, drawn on a
    /// 1280 x 720 design surface that scales to the control. Clicks, right-clicks and hovers are
    /// raised with the zone's descriptor; handlers may set a hint that is shown next to the pad.
    /// </summary>
    public class EvlerenRigOverviewControl : Grid
    {
        /// <summary>
        /// Every pad rectangle, the FOV button position and the hint clamping are in these design
        /// units, and the Viewbox scales them together to the control's size.
        /// </summary>
        internal const double DesignWidth = 1280.0;
        internal const double DesignHeight = 720.0;

        /// <summary>
        /// Every id the catalog returns needs an entry here, because the constructor indexes this
        /// dictionary directly and throws KeyNotFoundException for a missing id; lookups ignore
        /// case.
        /// </summary>
        private static readonly Dictionary<string, Rect> ZoneBounds = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase)
        {
            { "4Corner.FL", new Rect(250, 60, 120, 70) },
            { "4Corner.FR", new Rect(910, 60, 120, 70) },
            { "PedalPlate", new Rect(480, 40, 320, 50) },
            { "ClutchPedal", new Rect(490, 100, 90, 50) },
            { "BrakePedal", new Rect(595, 100, 90, 50) },
            { "ThrottlePedal", new Rect(700, 100, 90, 50) },
            { "ShifterHandbrake", new Rect(830, 230, 130, 60) },
            { "SeatBottom.Side.Left", new Rect(400, 230, 70, 170) },
            { "SeatBottom.FL", new Rect(490, 230, 140, 70) },
            { "SeatBottom.FR", new Rect(650, 230, 140, 70) },
            { "SeatBottom.Center", new Rect(565, 310, 150, 30) },
            { "SeatBottom.RL", new Rect(490, 350, 140, 50) },
            { "SeatBottom.RR", new Rect(650, 350, 140, 50) },
            { "SeatBottom.Side.Right", new Rect(810, 310, 70, 90) },
            { "Backrest.Side.Left", new Rect(400, 420, 70, 220) },
            { "Backrest.Bottom.Left", new Rect(490, 420, 140, 50) },
            { "Backrest.Bottom.Right", new Rect(650, 420, 140, 50) },
            { "Backrest.Center.Left", new Rect(490, 480, 140, 50) },
            { "Backrest.Center.Right", new Rect(650, 480, 140, 50) },
            { "Backrest.Center", new Rect(565, 540, 150, 30) },
            { "Backrest.Top.Left", new Rect(490, 580, 140, 60) },
            { "Backrest.Top.Right", new Rect(650, 580, 140, 60) },
            { "Backrest.Side.Right", new Rect(810, 420, 70, 220) },
            { "4Corner.RL", new Rect(250, 590, 120, 70) },
            { "4Corner.RR", new Rect(910, 590, 120, 70) },
        };

        private readonly Canvas _surface = new Canvas { Width = DesignWidth, Height = DesignHeight, Background = Brushes.Transparent };
        /// <summary>
        /// Used as a RenderTransform, so SetTopViewVerticalOffset shifts the drawing without
        /// changing the canvas size the Viewbox scales.
        /// </summary>
        private readonly TranslateTransform _surfaceOffset = new TranslateTransform();
        private readonly Border _floatingHint;
        private readonly TextBlock _floatingHintText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        private readonly Button _fovButton;
        /// <summary>
        /// Keyed by zone id, ignoring case; ApplyZoneStates restyles these pads and SetFovMode
        /// hides or shows them.
        /// </summary>
        private readonly Dictionary<string, Button> _zoneButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _installedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a family name to "Left" or "Right"; filled by clicks on group pads and by
        /// ImportRigOverviewSideChooserState.
        /// </summary>
        private readonly Dictionary<string, string> _chosenSides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool _layoutSelectionMode;
        private bool _fovMode;

        public EvlerenRigOverviewControl()
            : this(true)
        {
        }

        /// <summary>
        /// allowFovRequest only sets the FOV button's visibility; the button is still created and
        /// wired either way.
        /// </summary>
        public EvlerenRigOverviewControl(bool allowFovRequest)
        {
            Name = "SharedRigOverview";
            _surface.RenderTransform = _surfaceOffset;
            var view = new Viewbox { Stretch = Stretch.Uniform, Child = _surface };
            Children.Add(view);

            foreach (string zoneId in RigSetupZoneCatalog.GetAllZoneIds())
            {
                // Each pad keeps the size and position of its design rectangle, so pads never
                // overlap unless their rectangles do.
                Rect bounds = ZoneBounds[zoneId];
                var button = new Button
                {
                    Tag = zoneId,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Content = new TextBlock { Text = RigSetupZoneCatalog.GetShortName(zoneId), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                    ToolTip = RigSetupZoneCatalog.BuildDisplayName(zoneId),
                    BorderThickness = new Thickness(2),
                };
                Canvas.SetLeft(button, bounds.X);
                Canvas.SetTop(button, bounds.Y);
                button.Click += ZoneButton_Click;
                // Button.Click fires only for the left button, so right-clicks are taken from the
                // button-up event instead.
                button.MouseRightButtonUp += ZoneButton_MouseRightButtonUp;
                button.MouseEnter += ZoneButton_MouseEnter;
                button.MouseMove += ZoneButton_MouseMove;
                button.MouseLeave += ZoneButton_MouseLeave;
                _zoneButtons[zoneId] = button;
                _surface.Children.Add(button);
            }

            _fovButton = new Button { Content = "FOV", Width = 80, Height = 40, Visibility = allowFovRequest ? Visibility.Visible : Visibility.Collapsed };
            // Places the 80-unit-wide button at x = 1170, leaving 30 units to the right edge at
            // 1280.
            Canvas.SetLeft(_fovButton, DesignWidth - 110);
            Canvas.SetTop(_fovButton, 20);
            _fovButton.Click += (s, e) => ViewRequested?.Invoke(this, new EvlerenUiViewRequestEventArgs(EvlerenUiViewId.RigFov));
            _surface.Children.Add(_fovButton);

            // Not hit-testable, so a hint lying over a pad takes neither the pointer nor clicks
            // from it.
            _floatingHint = new Border
            {
                Name = "SharedRigOverviewFloatingHint",
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Child = _floatingHintText,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            // Added after the pads, and the raised z-index draws it above them.
            Panel.SetZIndex(_floatingHint, 100);
            _surface.Children.Add(_floatingHint);
            // Paints the initial state: no zones installed, so every pad is shown at full opacity.
            ApplyZoneStates();
        }

        public event EventHandler<RigZoneInteractionEventArgs> RigZoneClicked;

        public event EventHandler<RigZoneInteractionEventArgs> RigZoneRightClicked;

        public event EventHandler<EvlerenUiViewRequestEventArgs> ViewRequested;

        public event EventHandler<bool> FloatingHintVisibilityChanged;

        /// <summary>
        /// True: hover hints follow the pointer. False: they sit under the hovered pad.
        /// </summary>
        public bool UseCursorFloatingHints { get; set; }

        /// <summary>
        /// Builds the hover hint for a zone; a blank result falls back to the test-pulse hint.
        /// </summary>
        public Func<RigZoneInteractionEventArgs, string> RigZoneHoverHintProvider { get; set; }

        /// <summary>
        /// Hover hint shown when no provider gives one.
        /// </summary>
        public string TestPulseHoverHint { get; set; }

        public bool IsFovMode => _fovMode;

        public void SetTopViewVerticalOffset(double offset)
        {
            // NaN becomes 0; any other value, including negatives, is used as given.
            _surfaceOffset.Y = double.IsNaN(offset) ? 0.0 : offset;
        }

        public void SetFovMode(bool active)
        {
            // The flag is set before the hint is cleared, and SetFloatingHint also refuses to show
            // text while it is set, so no hint can appear in FOV mode.
            _fovMode = active;
            foreach (Button button in _zoneButtons.Values)
                button.Visibility = active ? Visibility.Hidden : Visibility.Visible;
            if (active)
                ClearHostFloatingHintImmediate();
        }

        public void SetSetupLayoutSelectionMode(bool active)
        {
            _layoutSelectionMode = active;
            ApplyZoneStates();
        }

        public void SetInstalledSetupZones(IEnumerable<string> zoneIds)
        {
            _installedZones.Clear();
            // A null sequence just empties the set; blank ids are skipped, ids are trimmed, and
            // duplicates collapse.
            foreach (string zoneId in zoneIds ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(zoneId))
                    _installedZones.Add(zoneId.Trim());
            }

            ApplyZoneStates();
        }

        public bool IsZoneInstalled(string zoneId)
        {
            return !string.IsNullOrWhiteSpace(zoneId) && _installedZones.Contains(zoneId.Trim());
        }

        /// <summary>
        /// The side last chosen per family ("SeatBottom=Left;Backrest=Right"), so a host can keep it
        /// across runs.
        /// </summary>
        public string ExportRigOverviewSideChooserState()
        {
            // Sorting by family makes equal choices give equal strings, e.g. {SeatBottom: Left,
            // Backrest: Right} gives "Backrest=Right;SeatBottom=Left".
            return string.Join(";", _chosenSides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value));
        }

        public void ImportRigOverviewSideChooserState(string state)
        {
            // Cleared first, so a null or empty state forgets all earlier choices.
            _chosenSides.Clear();
            foreach (string part in (state ?? string.Empty).Split(';'))
            {
                // A part without exactly one '=', with an empty key, or with a value other than
                // left or right in any letter case is skipped.
                string[] pair = part.Split('=');
                if (pair.Length == 2
                    && (pair[1].Trim().Equals("Left", StringComparison.OrdinalIgnoreCase) || pair[1].Trim().Equals("Right", StringComparison.OrdinalIgnoreCase))
                    && pair[0].Trim().Length > 0)
                {
                    // Normalises the value to the form clicks store: "rIGHT" becomes "right" and
                    // then "Right", so the EndsWith test in ApplyZoneStates matches.
                    _chosenSides[pair[0].Trim()] = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(pair[1].Trim().ToLowerInvariant());
                }
            }

            ApplyZoneStates();
        }

        public void ClearHostFloatingHintImmediate()
        {
            SetFloatingHint(null, null, null);
        }

        private void ZoneButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            RigSetupZoneDescriptor descriptor = RigSetupZoneCatalog.GetDescriptorOrDefault(button.Tag as string);
            // For group pads, an id ending in "Left" records Left for its family and any other
            // group id records Right; the repaint then moves the thick border to that pad.
            if (descriptor.IsGroup)
            {
                string family = RigSetupZoneCatalog.InferFamily(descriptor.ZoneId);
                _chosenSides[family] = descriptor.ZoneId.EndsWith("Left", StringComparison.OrdinalIgnoreCase) ? "Left" : "Right";
                ApplyZoneStates();
            }

            // Handlers may set HintText or Handled on the args; ShowHandlerHint reads them only
            // after all handlers have run.
            var args = new RigZoneInteractionEventArgs(descriptor);
            RigZoneClicked?.Invoke(this, args);
            ShowHandlerHint(button, args);
        }

        private void ZoneButton_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var button = (Button)sender;
            var args = new RigZoneInteractionEventArgs(RigSetupZoneCatalog.GetDescriptorOrDefault(button.Tag as string));
            RigZoneRightClicked?.Invoke(this, args);
            ShowHandlerHint(button, args);
            // Marks the routed event handled so it stops bubbling to parent elements.
            e.Handled = true;
        }

        private void ZoneButton_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = (Button)sender;
            var args = new RigZoneInteractionEventArgs(RigSetupZoneCatalog.GetDescriptorOrDefault(button.Tag as string));
            string text = null;
            // A throwing provider is treated like one that returned nothing. The fallback order is
            // provider text, then TestPulseHoverHint, then the zone's display name.
            try { text = RigZoneHoverHintProvider?.Invoke(args); }
            catch { text = null; }
            if (string.IsNullOrWhiteSpace(text))
                text = string.IsNullOrWhiteSpace(TestPulseHoverHint) ? RigSetupZoneCatalog.BuildDisplayName(args.ZoneId) : TestPulseHoverHint;
            SetFloatingHint(text, button, e);
        }

        private void ZoneButton_MouseMove(object sender, MouseEventArgs e)
        {
            // Only cursor mode moves an already visible hint; anchored hints stay under their pad.
            if (UseCursorFloatingHints && _floatingHint.Visibility == Visibility.Visible)
                PlaceFloatingHint((Button)sender, e);
        }

        private void ZoneButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ClearHostFloatingHintImmediate();
        }

        private void ShowHandlerHint(Button button, RigZoneInteractionEventArgs args)
        {
            // Handler text replaces the hover hint. Handled with no text clears it, and neither
            // leaves the current hint as it was.
            if (!string.IsNullOrWhiteSpace(args.HintText))
                SetFloatingHint(args.HintText, button, null);
            else if (args.Handled)
                ClearHostFloatingHintImmediate();
        }

        private void SetFloatingHint(string text, Button anchor, MouseEventArgs e)
        {
            bool wasVisible = _floatingHint.Visibility == Visibility.Visible;
            bool visible = !string.IsNullOrWhiteSpace(text) && !_fovMode;
            _floatingHintText.Text = visible ? text : string.Empty;
            _floatingHint.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
                PlaceFloatingHint(anchor, e);
            // The event fires only when visibility actually flips, not on every text change.
            if (wasVisible != visible)
                FloatingHintVisibilityChanged?.Invoke(this, visible);
        }

        private void PlaceFloatingHint(Button anchor, MouseEventArgs e)
        {
            Point point;
            // Hints from clicks pass no mouse args, so even in cursor mode they fall back to the
            // anchored spot.
            if (UseCursorFloatingHints && e != null)
            {
                point = e.GetPosition(_surface);
                point.Offset(16, 18);
            }
            else if (anchor != null)
            {
                // Anchored hints sit 6 units below the pad's bottom-left corner; ClutchPedal at
                // (490, 100, 90 x 50) puts the hint at (490, 156).
                point = new Point(Canvas.GetLeft(anchor), Canvas.GetTop(anchor) + anchor.Height + 6);
            }
            else
            {
                return;
            }

            // Clamps using a 440 x 60 box, so the hint stays on the surface; an X of 1000 becomes
            // min(840, 1000) = 840, and negative positions become 0.
            Canvas.SetLeft(_floatingHint, Math.Max(0, Math.Min(DesignWidth - 440, point.X)));
            Canvas.SetTop(_floatingHint, Math.Max(0, Math.Min(DesignHeight - 60, point.Y)));
        }

        /// <summary>
        /// Installed zones are filled; in layout selection every zone stays bright so it can be
        /// picked, otherwise zones that are not installed are dimmed once any zone is installed.
        /// The chosen side pad of a family gets a thicker border.
        /// </summary>
        private void ApplyZoneStates()
        {
            foreach (KeyValuePair<string, Button> pair in _zoneButtons)
            {
                bool installed = _installedZones.Contains(pair.Key);
                Button button = pair.Value;
                // Installed pads get the amber fill and all others the dark grey; new brushes are
                // built on every pass.
                button.Background = installed ? new SolidColorBrush(Color.FromRgb(0xC8, 0x9B, 0x2C)) : new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
                button.Foreground = Brushes.White;
                // Dimming applies only outside layout selection, for pads that are not installed,
                // and only when at least one zone is installed; an empty set keeps every pad at
                // 1.0.
                button.Opacity = _layoutSelectionMode || installed || _installedZones.Count == 0 ? 1.0 : 0.45;
                string family = RigSetupZoneCatalog.InferFamily(pair.Key);
                // A pad is the chosen side only if its descriptor is a group, its family has a
                // recorded side, and its id ends with that side; with SeatBottom=Left recorded, a
                // SeatBottom group pad ending in "Left" gets the white 4-unit border.
                bool chosenSide = RigSetupZoneCatalog.GetDescriptorOrDefault(pair.Key).IsGroup
                    && _chosenSides.TryGetValue(family, out string side)
                    && pair.Key.EndsWith(side, StringComparison.OrdinalIgnoreCase);
                button.BorderBrush = chosenSide ? Brushes.White : Brushes.Gray;
                button.BorderThickness = new Thickness(chosenSide ? 4 : 2);
            }
        }
    }
}
