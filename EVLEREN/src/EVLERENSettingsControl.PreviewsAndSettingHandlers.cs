/*
 * Draws small vector previews of rig regions (pedals, gearbox, powertrain, chassis, output, seat,
 * overview, wheel) onto RigInspectorPreviewCanvas, and handles setting, slider and auto-start
 * events. Each preview is a fixed sequence of calls to the Add* helpers. Each helper builds one
 * WPF shape with brushes parsed from hex strings and appends it to the canvas, so shapes added
 * later paint over earlier ones. The helpers only append, so a preview lands on top of whatever
 * the canvas already holds. The change handlers refresh the rig view, recompute FOV only while
 * that view is visible, then notify the plugin and refresh the profile strip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Lowercases the label as the title and draws three pedals, highlighting the one at
        /// highlightIndex: 0 is throttle, 1 is brake, 2 is clutch. Any other value, such as -1,
        /// leaves every pedal and label grey.
        /// </summary>
        private void DrawPedalPreview(string label, int highlightIndex)
        {
            AddText(label.ToLowerInvariant(), 22, 18, 12, "#FFD4B05C");
            // Floor plate spanning x 54 to 204 and y 142 to 164, just below the pedal bottoms at y
            // 136.
            AddRect(54, 142, 150, 22, "#FF1E1E1E", "#555A5A5A", 1, 5);
            for (int i = 0; i < 3; i++)
            {
                // Pedal tops start at 70, 116 and 162. Each pedal is a trapezoid 24 wide at y 62
                // that widens by 8 on each side to 40 at y 136; for i = 1 that is 116 to 140 at
                // the top and 108 to 148 at the bottom.
                var x = 70 + i * 46;
                var fill = i == highlightIndex ? "#AA6E603F" : "#331E1E1E";
                var stroke = i == highlightIndex ? "#FFB89B55" : "#66777777";
                AddPoly(fill, stroke, 2, new Point(x, 62), new Point(x + 24, 62), new Point(x + 32, 136), new Point(x - 8, 136));
            }
            // The label colours follow the same highlightIndex test as the pedal fills, so label
            // and pedal light up together.
            AddText("throttle", 53, 174, 9, highlightIndex == 0 ? "#FFD4B05C" : "#FF777777");
            AddText("brake", 111, 174, 9, highlightIndex == 1 ? "#FFD4B05C" : "#FF777777");
            AddText("clutch", 154, 174, 9, highlightIndex == 2 ? "#FFD4B05C" : "#FF777777");
        }

        /// <summary>
        /// The first three polygons are the top, right and left faces of a box in pseudo-3D and
        /// share edge points such as (118,120). The left face is drawn last and gets the gold
        /// stroke.
        /// </summary>
        private void DrawGearboxPreview()
        {
            AddText("gearbox", 20, 15, 12, "#FFD4B05C");
            AddPoly("#FF1B1B1B", "#FF777777", 1.5, new Point(62, 78), new Point(144, 48), new Point(206, 84), new Point(118, 120));
            AddPoly("#FF141414", "#FF555555", 1.5, new Point(118, 120), new Point(206, 84), new Point(206, 136), new Point(118, 174));
            AddPoly("#FF242424", "#FF94804D", 2, new Point(62, 78), new Point(118, 120), new Point(118, 174), new Point(62, 132));
            AddEllipse(88, 102, 24, 24, "#AA6E603F", "#FFB89B55", 2);
            // The lever runs from the box top to (178,30), which is inside the knob ellipse
            // spanning 170 to 190 that is drawn next, so the knob covers the line's end.
            AddLine(154, 64, 178, 30, "#FF94804D", 4);
            AddEllipse(170, 22, 20, 20, "#AA6E603F", "#FFB89B55", 2);
            AddLine(206, 110, 238, 110, "#FF94804D", 5);
            AddLine(92, 178, 214, 178, "#996E603F", 3);
            AddText("shift thump", 62, 198, 10, "#FFBBBBBB");
            AddText("driveline contact / limiter support", 62, 214, 10, "#FF888888");
        }

        /// <summary>
        /// Builds the engine block from the same three-face box layout. Four cylinder heads step 22
        /// right and 2 down each, so they sit at x 62, 84, 106 and 128.
        /// </summary>
        private void DrawPowertrainPreview()
        {
            AddText("engine + driveline", 20, 15, 12, "#FFD4B05C");
            AddPoly("#FF202020", "#FF777777", 1.5, new Point(38, 82), new Point(110, 52), new Point(166, 80), new Point(96, 118));
            AddPoly("#FF161616", "#FF555555", 1.5, new Point(96, 118), new Point(166, 80), new Point(166, 144), new Point(96, 182));
            AddPoly("#FF252525", "#FF94804D", 2, new Point(38, 82), new Point(96, 118), new Point(96, 182), new Point(38, 144));
            for (int i = 0; i < 4; i++)
            {
                AddRect(62 + i * 22, 74 + i * 2, 15, 24, "#FF2E2E2E", "#446E603F", 1, 2);
            }
            AddEllipse(174, 96, 38, 38, "#AA6E603F", "#FFB89B55", 2);
            // This coupling joins the block's right edge at x 166 to the flywheel circle's left
            // edge at x 174. Its y of 116 is the circle's centre (96 + 38 / 2).
            AddLine(166, 116, 174, 116, "#FF94804D", 4);
            AddPoly("#FF1A1A1A", "#FF94804D", 1.5, new Point(202, 98), new Point(232, 108), new Point(232, 132), new Point(202, 142));
            AddLine(232, 122, 252, 122, "#FF94804D", 4);
            AddText("RPM body", 50, 202, 10, "#FFBBBBBB");
            AddText("final-band / limiter hits", 130, 202, 10, "#FF888888");
        }

        /// <summary>
        /// Draws a frame quad with two grey diagonals and two grey cross members. The gold load
        /// line and ring come after the greys so they paint on top of them.
        /// </summary>
        private void DrawChassisPreview()
        {
            AddText("chassis load", 20, 15, 12, "#FFD4B05C");
            AddPoly("#151E1E1E", "#FF555555", 1.5, new Point(38, 74), new Point(218, 58), new Point(238, 134), new Point(58, 154));
            AddLine(48, 82, 228, 126, "#FF4A4A4A", 3);
            AddLine(58, 146, 218, 66, "#FF4A4A4A", 3);
            AddLine(68, 82, 78, 146, "#FF333333", 2);
            AddLine(202, 66, 216, 132, "#FF333333", 2);
            AddLine(58, 112, 228, 96, "#FFB89B55", 5);
            AddEllipse(132, 92, 20, 20, "#AA6E603F", "#FFD4B05C", 2);
            AddLine(48, 184, 224, 184, "#996E603F", 3);
            AddText("sustained tautness", 62, 202, 10, "#FFBBBBBB");
            AddText("frequency tightens as load rises", 62, 218, 10, "#FF888888");
        }

        private void DrawOutputPreview()
        {
            AddText("output", 22, 18, 12, "#FFD4B05C");
            // The two 66-pixel circles have centres at y 72 + 33 = 105. The joining line runs from
            // the first circle's right edge (58 + 66 = 124) to the second's left edge at 148.
            AddEllipse(58, 72, 66, 66, "#AA6E603F", "#FFB89B55", 3);
            AddEllipse(148, 72, 66, 66, "#AA6E603F", "#FFB89B55", 3);
            AddLine(124, 105, 148, 105, "#FF94804D", 3);
            AddText("shaker / channel", 76, 160, 10, "#FFBBBBBB");
            AddText("test pulse later", 88, 176, 10, "#FF888888");
        }

        private void DrawSeatPreview()
        {
            AddText("seat", 22, 18, 12, "#FFD4B05C");
            // Seat cushion quad. The next quad is the backrest, whose lower corners (188,122) and
            // (148,108) meet the cushion's back edge.
            AddPoly("#FF1E1E1E", "#44444444", 1, new Point(86, 128), new Point(188, 120), new Point(206, 152), new Point(104, 164));
            AddPoly("#FF1E1E1E", "#44444444", 1, new Point(160, 46), new Point(200, 62), new Point(188, 122), new Point(148, 108));
            AddEllipse(114, 132, 22, 22, "#AA6E603F", "#FFB89B55", 1);
            AddRect(166, 76, 14, 38, "#AA6E603F", "#FF94804D", 1, 3);
            AddText("backrest / under-seat", 70, 184, 10, "#FFBBBBBB");
        }

        private void DrawOverviewPreview()
        {
            AddText("overview", 22, 18, 12, "#FFD4B05C");
            AddPoly("#221E1E1E", "#555A5A5A", 1, new Point(48, 64), new Point(214, 54), new Point(232, 146), new Point(62, 160));
            // Four circles mark the corners of the quad drawn above, each 34 pixels wide.
            AddEllipse(40, 46, 34, 34, "#AA6E603F", "#FF94804D", 1);
            AddEllipse(204, 46, 34, 34, "#AA6E603F", "#FF94804D", 1);
            AddEllipse(40, 144, 34, 34, "#AA6E603F", "#FF94804D", 1);
            AddEllipse(204, 144, 34, 34, "#AA6E603F", "#FF94804D", 1);
            AddText("select a gold region", 78, 188, 10, "#FFBBBBBB");
        }

        /// <summary>
        /// Draws four concentric ellipses: a shadow, the tyre, a hub inset 22% per side (56% wide)
        /// and a centre inset 38% per side (24% wide). For width 100 at x 0, the hub spans 22 to 78
        /// and the centre spans 38 to 62, both centred on 50.
        /// </summary>
        private void DrawWheel3D(double x, double y, double width, double height)
        {
            // The shadow is offset 8 down and right and drawn first so the tyre covers most of it.
            // A thickness of 0 hides its stroke.
            AddEllipse(x + 8, y + 8, width, height, "#22000000", "#22000000", 0);
            AddEllipse(x, y, width, height, "#FF111111", "#FF5A5A5A", 2);
            AddEllipse(x + width * 0.22, y + height * 0.22, width * 0.56, height * 0.56, "#FF1E1E1E", "#FF94804D", 2);
            AddEllipse(x + width * 0.38, y + height * 0.38, width * 0.24, height * 0.24, "#AA6E603F", "#FFB89B55", 1);
        }

        /// <summary>
        /// Places the rectangle's top-left corner through the Canvas attached properties. One
        /// radius rounds both corner axes.
        /// </summary>
        private void AddRect(double x, double y, double width, double height, string fill, string stroke, double strokeThickness, double radius)
        {
            var rect = new Rectangle { Width = width, Height = height, RadiusX = radius, RadiusY = radius, Fill = EvlerenUiBrushes.BrushFromHex(fill), Stroke = EvlerenUiBrushes.BrushFromHex(stroke), StrokeThickness = strokeThickness };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            RigInspectorPreviewCanvas.Children.Add(rect);
        }

        private void AddEllipse(double x, double y, double width, double height, string fill, string stroke, double strokeThickness)
        {
            var ellipse = new Ellipse { Width = width, Height = height, Fill = EvlerenUiBrushes.BrushFromHex(fill), Stroke = EvlerenUiBrushes.BrushFromHex(stroke), StrokeThickness = strokeThickness };
            Canvas.SetLeft(ellipse, x);
            Canvas.SetTop(ellipse, y);
            RigInspectorPreviewCanvas.Children.Add(ellipse);
        }

        /// <summary>
        /// No Canvas.SetLeft/SetTop is needed here because the endpoints are already canvas
        /// coordinates. Round caps soften thick strokes such as the 5-pixel ones.
        /// </summary>
        private void AddLine(double x1, double y1, double x2, double y2, string stroke, double strokeThickness)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = EvlerenUiBrushes.BrushFromHex(stroke), StrokeThickness = strokeThickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            RigInspectorPreviewCanvas.Children.Add(line);
        }

        /// <summary>
        /// Points are absolute canvas coordinates. A null array, which only comes from passing null
        /// explicitly, yields an empty polygon that draws nothing.
        /// </summary>
        private void AddPoly(string fill, string stroke, double strokeThickness, params Point[] points)
        {
            var collection = new PointCollection();
            if (points != null)
            {
                foreach (var point in points) collection.Add(point);
            }
            var poly = new Polygon { Fill = EvlerenUiBrushes.BrushFromHex(fill), Stroke = EvlerenUiBrushes.BrushFromHex(stroke), StrokeThickness = strokeThickness, Points = collection };
            RigInspectorPreviewCanvas.Children.Add(poly);
        }

        /// <summary>
        /// Overload that draws text in the default light grey.
        /// </summary>
        private void AddText(string text, double x, double y, double fontSize)
        {
            AddText(text, x, y, fontSize, "#FFBBBBBB");
        }

        private void AddText(string text, double x, double y, double fontSize, string color)
        {
            // Null text becomes an empty string, so a TextBlock is still added.
            var label = new TextBlock { Text = text ?? string.Empty, FontSize = fontSize, Foreground = EvlerenUiBrushes.BrushFromHex(color) };
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            RigInspectorPreviewCanvas.Children.Add(label);
        }

        /// <summary>
        /// Refreshes the rig view and re-captures the visible stored values. ComputeFov runs before
        /// UpdateRigFovVisuals, and only while the FOV view is shown. Exceptions from these steps
        /// are swallowed.
        /// </summary>
        private void AnySettingChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                RefreshD7RigViewFromSettings(recaptureVisibleStoredValues: true);
                if (_rigFovViewVisible)
                {
                    Plugin?.ComputeFov();
                    UpdateRigFovVisuals();
                }
            }
            catch { }
            // Outside the try, so the plugin is notified and the profile strip refreshed even when
            // the refresh above throws.
            Plugin?.NotifySettingsUiChanged();
            RefreshD7ProfileStripBindings();
        }

        /// <summary>
        /// Does nothing at all while _rigD7RefreshingBindingTargets is set. Global gain rail
        /// sliders commit their value and return, which skips the refresh, FOV and notify steps
        /// below.
        /// </summary>
        private void AnySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_rigD7RefreshingBindingTargets)
                return;
            if (IsD7GlobalGainRailSlider(sender))
            {
                var slider = sender as Slider;
                // Takes the event's NewValue, then the slider's Value, and falls back to 1.0 when
                // neither is available.
                var nv = e?.NewValue ?? (sender as Slider)?.Value ?? 1.0;
                CommitD7GlobalGainRailValue(slider, nv);
                return;
            }

            try
            {
                // A rig panel slider refreshes the rig view without re-capturing the stored values
                // of the open panel; every other slider re-captures them as well.
                RefreshD7RigViewFromSettings(recaptureVisibleStoredValues: !IsD7RigPanelSlider(sender));
                if (_rigFovViewVisible)
                {
                    Plugin?.ComputeFov();
                    UpdateRigFovVisuals();
                }
            }
            catch { }
            Plugin?.NotifySettingsUiChanged();
            RefreshD7ProfileStripBindings();
        }

        /// <summary>
        /// Each auto-start button forwards to the plugin taken from DataContext. If DataContext is
        /// not an EVLERENPlugin the click does nothing, and exceptions are swallowed.
        /// </summary>
        private void AutoStartUseActiveGame_Click(object sender, RoutedEventArgs e)
        {
            try { (DataContext as EVLERENPlugin)?.AutoStartUiUseActiveGame(); }
            catch { }
        }

        private void AutoStartReload_Click(object sender, RoutedEventArgs e)
        {
            try { (DataContext as EVLERENPlugin)?.AutoStartUiReload(); }
            catch { }
        }

        private void AutoStartSave_Click(object sender, RoutedEventArgs e)
        {
            try { (DataContext as EVLERENPlugin)?.AutoStartUiSave(); }
            catch { }
        }

        private void AutoStartAddRow_Click(object sender, RoutedEventArgs e)
        {
            try { (DataContext as EVLERENPlugin)?.AutoStartUiAddRow(); }
            catch { }
        }

        private void AutoStartRemoveSelectedRow_Click(object sender, RoutedEventArgs e)
        {
            try { (DataContext as EVLERENPlugin)?.AutoStartUiRemoveSelectedRow(); }
            catch { }
        }

        /// <summary>
        /// Needs both a plugin and a selected row, otherwise it returns without showing a dialog.
        /// </summary>
        private void AutoStartBrowseExe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var plugin = DataContext as EVLERENPlugin;
                if (plugin == null) return;
                var row = plugin.AutoStartSelectedRow;
                if (row == null) return;
                var dlg = new OpenFileDialog
                {
                    Title = "Select application to auto-launch",
                    Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };
                // A separate try, so a current path that GetDirectoryName or Directory.Exists
                // rejects only loses the starting folder, and the dialog still opens.
                try
                {
                    var currentExe = row.ExePath;
                    if (!string.IsNullOrWhiteSpace(currentExe))
                    {
                        var folder = System.IO.Path.GetDirectoryName(currentExe);
                        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                            dlg.InitialDirectory = folder;
                    }
                }
                catch { }

                // ShowDialog returns a nullable bool, and only true counts as a choice. On cancel
                // the row is left unchanged. On a choice the row type is set to "exe" before the
                // path.
                if (dlg.ShowDialog() == true)
                {
                    row.Type = "exe";
                    row.ExePath = dlg.FileName;
                }
            }
            catch { }
        }

        /// <summary>
        /// Ignores selection changes raised before the control has loaded.
        /// </summary>
        private void AutoStartGame_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsLoaded) return;
                (DataContext as EVLERENPlugin)?.AutoStartUiGameChanged();
            }
            catch { }
        }

        private void RigViewGlobalGainRail_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
