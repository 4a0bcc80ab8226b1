/*
 * Drives the rig inspector panel of the settings control. A selected rig region's key and label
 * are reduced to a kind string by NormalizeRigInspectorKind. That kind picks which settings
 * properties the four fine sliders edit, through two-way bindings resolved against each slider's
 * DataContext, and which schematic DrawRigInspectorPreview paints onto the preview canvas. The
 * named inspector controls are the shared state: the binding, text and drawing methods fill them,
 * and HideRigInspectorCompatibilitySurface collapses them. Every method checks each control for
 * null before touching it, so a panel missing some elements still works.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EVLEREN.UI;
using GameReaderCommon;
using SimHub.Plugins;

namespace EVLEREN
{
    /// <summary>
    /// Control panel for all EVLEREN settings.
    /// </summary>
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Collapses the preview canvas, the title and body texts, the primary and secondary slider
        /// groups and all four fine rows in one pass. Only Visibility changes, so texts, bindings
        /// and canvas children stay as they were. Any exception from a control is swallowed, so
        /// collapsing the panel cannot interrupt whatever called it.
        /// </summary>
        private void HideRigInspectorCompatibilitySurface()
        {
            try
            {
                if (RigInspectorPreviewCanvas != null) RigInspectorPreviewCanvas.Visibility = Visibility.Collapsed;
                if (RigSelectionTitle != null) RigSelectionTitle.Visibility = Visibility.Collapsed;
                if (RigInspectorFamilyTag != null) RigInspectorFamilyTag.Visibility = Visibility.Collapsed;
                if (RigSelectionBody != null) RigSelectionBody.Visibility = Visibility.Collapsed;

                if (RigInspectorFocusText != null) RigInspectorFocusText.Visibility = Visibility.Collapsed;
                if (RigSelectionEffects != null) RigSelectionEffects.Visibility = Visibility.Collapsed;
                if (RigSelectionProperties != null) RigSelectionProperties.Visibility = Visibility.Collapsed;
                if (RigInspectorProfileHint != null) RigInspectorProfileHint.Visibility = Visibility.Collapsed;

                if (RigInspectorPrimaryLabel != null) RigInspectorPrimaryLabel.Visibility = Visibility.Collapsed;
                if (RigInspectorPrimaryHint != null) RigInspectorPrimaryHint.Visibility = Visibility.Collapsed;
                if (RigInspectorPrimarySlider != null) RigInspectorPrimarySlider.Visibility = Visibility.Collapsed;
                if (RigInspectorPrimaryValue != null) RigInspectorPrimaryValue.Visibility = Visibility.Collapsed;
                if (RigInspectorPrimaryFeelText != null) RigInspectorPrimaryFeelText.Visibility = Visibility.Collapsed;

                if (RigInspectorSecondaryLabel != null) RigInspectorSecondaryLabel.Visibility = Visibility.Collapsed;
                if (RigInspectorSecondaryHint != null) RigInspectorSecondaryHint.Visibility = Visibility.Collapsed;
                if (RigInspectorSecondarySlider != null) RigInspectorSecondarySlider.Visibility = Visibility.Collapsed;
                if (RigInspectorSecondaryValue != null) RigInspectorSecondaryValue.Visibility = Visibility.Collapsed;
                if (RigInspectorSecondaryFeelText != null) RigInspectorSecondaryFeelText.Visibility = Visibility.Collapsed;

                if (RigInspectorFineRow1 != null) RigInspectorFineRow1.Visibility = Visibility.Collapsed;
                if (RigInspectorFineRow2 != null) RigInspectorFineRow2.Visibility = Visibility.Collapsed;
                if (RigInspectorFineRow3 != null) RigInspectorFineRow3.Visibility = Visibility.Collapsed;
                if (RigInspectorFineRow4 != null) RigInspectorFineRow4.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // UI cleanup must never block settings.
            }
        }

        /// <summary>
        /// Maps a region to one of the kind strings that ConfigureInspectorFineControls and
        /// DrawRigInspectorPreview switch on. The trimmed, lower-cased label is checked first, and
        /// the key is only searched when no label rule matched. Within each stage the first match
        /// wins. For example, label "Pedals" gives "Brakes", and key "DetailRegionPedalPlate" with
        /// an unrecognised label gives "FrontOutput" because its rule comes before the "Pedal"
        /// rule, which would give "Brakes". Null inputs are treated as empty strings, and anything
        /// left unmatched becomes "Overview".
        /// </summary>
        private static string NormalizeRigInspectorKind(string key, string label)
        {
            key = key ?? string.Empty;
            label = (label ?? string.Empty).Trim();
            string lowerLabel = label.ToLowerInvariant();

            // Label rules compare whole strings after Trim and ToLowerInvariant, so " Brake " and
            // "BRAKE" both match, but "brakes" does not.
            if (lowerLabel == "throttle") return "Throttle";
            if (lowerLabel == "brake") return "Brakes";
            if (lowerLabel == "clutch") return "Clutch";
            if (lowerLabel == "pedals") return "Brakes";
            if (lowerLabel == "gearbox / handbrake") return "Gearbox";
            if (lowerLabel == "road feel") return "RoadFeel";
            if (lowerLabel == "backrest") return "Seat";
            if (lowerLabel == "sides" || lowerLabel == "left" || lowerLabel == "right") return "SideOutput";
            // Contains lets longer labels that embed a corner name, such as "front-left pad",
            // still map to the front group; the exact "front" test keeps plain words like
            // "frontal" out.
            if (lowerLabel.Contains("front left / front right") || lowerLabel == "front" ||
                lowerLabel.Contains("front-left") || lowerLabel.Contains("front-right") ||
                lowerLabel == "front left" || lowerLabel == "front right") return "FrontOutput";
            if (lowerLabel.Contains("rear left / rear right") || lowerLabel == "rear" ||
                lowerLabel.Contains("rear-left") || lowerLabel.Contains("rear-right") ||
                lowerLabel == "rear left" || lowerLabel == "rear right") return "RearOutput";

            // Key rules are plain case-insensitive substring searches, so their order decides
            // ties. A key holding both "Tyre" and "Susp" becomes "Tyres", and one holding both
            // "Seat" and "Output" becomes "Seat".
            if (key.IndexOf("DetailRegionPedalPlate", StringComparison.OrdinalIgnoreCase) >= 0) return "FrontOutput";
            if (key.IndexOf("Tyre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Tyres", StringComparison.OrdinalIgnoreCase) >= 0) return "Tyres";
            if (key.IndexOf("Pedal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Brake", StringComparison.OrdinalIgnoreCase) >= 0) return "Brakes";
            if (key.IndexOf("Susp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Hardpoint", StringComparison.OrdinalIgnoreCase) >= 0) return "Suspension";
            if (key.IndexOf("RoadFeel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Road", StringComparison.OrdinalIgnoreCase) >= 0) return "RoadFeel";
            if (key.IndexOf("Powertrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Engine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Wheelbase", StringComparison.OrdinalIgnoreCase) >= 0) return "Powertrain";
            if (key.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Backrest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("UnderSeat", StringComparison.OrdinalIgnoreCase) >= 0) return "Seat";
            if (key.IndexOf("Chassis", StringComparison.OrdinalIgnoreCase) >= 0) return "Chassis";
            if (key.IndexOf("Output", StringComparison.OrdinalIgnoreCase) >= 0) return "Output";

            return "Overview";
        }

        /// <summary>
        /// Joins title and subtitle around a middle-dot separator. A null part becomes empty, so
        /// the separator always appears, e.g. (null, "Rear") gives "  ·  Rear".
        /// </summary>
        private void SetInspectorFocus(string title, string subtitle)
        {
            if (RigInspectorFocusText != null)
                RigInspectorFocusText.Text = (title ?? string.Empty) + "  ·  " + (subtitle ?? string.Empty);
        }

        /// <summary>
        /// Configures one slider row: label and hint text, slider range and step, a two-way binding
        /// to the named property, and a value readout. Label and hint are written even when the
        /// slider is null, which then ends the method early.
        /// </summary>
        private void BindInspectorSlider(Slider slider, TextBlock valueBlock, TextBlock labelBlock, TextBlock hintBlock, string propertyName, double minimum, double maximum, double tick, string label, string hint)
        {
            if (labelBlock != null) labelBlock.Text = label ?? string.Empty;
            if (hintBlock != null) hintBlock.Text = hint ?? string.Empty;
            if (slider == null) return;

            // Detaching the slider from the property it was last bound to comes first, so the
            // reset to minimum below, used for rows with no property, lands on the slider alone
            // instead of being written into that old property.
            BindingOperations.ClearBinding(slider, Slider.ValueProperty);
            slider.Minimum = minimum;
            slider.Maximum = maximum;
            slider.TickFrequency = tick;
            // Arrow-key steps follow the tick with a floor of 0.01, and page steps are twice the
            // tick. With tick 0.25 that gives 0.25 and 0.5; with tick 10 it gives 10 and 20.
            slider.SmallChange = Math.Max(0.01, tick);
            slider.LargeChange = Math.Max(tick, tick * 2.0);
            // Snapping is turned on only for ticks of at least 0.05. Every tick passed by
            // ConfigureInspectorFineControls meets this, so those sliders land only on tick marks,
            // e.g. 0.25, 0.50, ... 2.50 for the gain rows.
            slider.IsSnapToTickEnabled = tick >= 0.05;

            // A blank property name leaves a visible but inert slider: it is disabled, parked at
            // the minimum, and its readout shows a dash instead of a number.
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                slider.IsEnabled = false;
                slider.Value = minimum;
                if (valueBlock != null)
                {
                    BindingOperations.ClearBinding(valueBlock, TextBlock.TextProperty);
                    valueBlock.Text = "—";
                }
                return;
            }

            slider.IsEnabled = true;
            // The binding has no Source, so the path is resolved against the slider's inherited
            // DataContext. TwoWay with PropertyChanged writes every drag step straight into that
            // property, not only when focus leaves the slider.
            var b = new System.Windows.Data.Binding(propertyName)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            };
            slider.SetBinding(Slider.ValueProperty, b);

            if (valueBlock != null)
            {
                BindingOperations.ClearBinding(valueBlock, TextBlock.TextProperty);
                // The readout binds to the slider's own Value rather than to the settings
                // property, and always shows two decimals, e.g. 1.5 shows "1.50" and a 35 km/h
                // speed shows "35.00".
                valueBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value")
                {
                    Source = slider,
                    StringFormat = "{0:F2}"
                });
            }
        }

        /// <summary>
        /// Assigns the four fine rows for a kind, each naming a settings property, its range and
        /// tick, and the label, hint and feel texts. Several properties, such as GlobalGain,
        /// RoadFeelGain and EngineTyresGain, appear under more than one kind, so moving any of
        /// those sliders changes the same shared setting. A null kind, "Overview" and any other
        /// unlisted string all fall to the default set.
        /// </summary>
        private void ConfigureInspectorFineControls(string kind)
        {
            switch ((kind ?? string.Empty))
            {
                // The front group edits the ABS gain and the road-feel sweep. The sweep rows set
                // the speed where road tone starts rising (0–80 km/h, steps of 5) and where it
                // reaches its top (60–260 km/h, steps of 10).
                case "FrontOutput":
                    SetFineSlider(1, "ABSGain", 0.25, 2.50, 0.25, "ABS / Lock gain", "Brake-limit pulsing and lock/ABS authority.", "Left = quieter limit cues. Right = clearer pulsing when the brake tyres are in trouble.");
                    SetFineSlider(2, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel gain", "Rolling road/surface texture that commonly lives near the front/pedal plate.", "Left = smoother road. Right = more rolling texture and surface grain.");
                    // Both speed ranges cover 60–80 km/h, so either slider can be set inside that
                    // shared band.
                    SetFineSlider(3, "RoadFeelBaseToneSpeedKmh", 0, 80, 5, "Road low-tone speed", "Speed where road tone begins to climb away from the low/base feel.", "Left = tone starts early. Right = low-speed road stays heavier for longer.");
                    SetFineSlider(4, "RoadFeelFullToneSpeedKmh", 60, 260, 10, "Road high-tone speed", "Speed where road tone reaches the higher/finer end.", "Left = reaches high-frequency texture sooner. Right = stretches the sweep across more speed.");
                    break;
                case "RearOutput":
                    // Gain rows share one scale of 0.25 to 2.50 in steps of 0.25, which gives ten
                    // snap positions. Sensitivity rows such as TyreScrubSensitivity use a finer
                    // 0.05 step over a narrower 0.5–1.5 range.
                    SetFineSlider(1, "TCGain", 0.25, 2.50, 0.25, "TC gain", "Traction-control intervention authority where the game/source supports it.", "Left = lighter TC cuts. Right = clearer intervention pulses.");
                    SetFineSlider(2, "TyreScrubSensitivity", 0.5, 1.5, 0.05, "Tyre Scrub sensitivity", "How readily rear tyre scrub and near-limit texture wake up.", "Left = waits longer. Right = tyres protest sooner.");
                    SetFineSlider(3, "ClutchFreeGain", 0.25, 2.50, 0.25, "Clutch/freewheel gain", "Powertrain transition feel through the seat/rear.", "Left = smoother transitions. Right = more obvious driveline release/contact.");
                    SetFineSlider(4, "SuspensionVibrationGain", 0.25, 2.50, 0.25, "Rear suspension vibration", "Continuous rear suspension/chassis movement if mapped to rear outputs.", "Left = calmer rear chassis. Right = more live rear suspension texture.");
                    break;
                case "Tyres":
                    SetFineSlider(1, "TCGain", 0.25, 2.50, 0.25, "TC gain", "Assist/intervention texture layered around tyre slip.", "Left = subtler cut. Right = stronger intervention cue.");
                    // Throttle bleed runs from 0 to 2 in steps of 0.10, so 0 is reachable here,
                    // whereas the gain rows stop at 0.25.
                    SetFineSlider(2, "TyreScrubThrottleBleed", 0, 2, 0.10, "Throttle bleed into scrub", "Higher value lets throttle movement support tyre/load texture when tyre telemetry is weak or sparse.", "Left = cleaner tyre-only feel. Right = more throttle-supported tyre/load texture.");
                    // Minimum-speed rows step one km/h at a time between 0 and 40.
                    SetFineSlider(3, "TyreScrubMinSpeedKmh", 0, 40, 1, "Tyre Scrub min speed", "Minimum speed before scrub is allowed to become useful.", "Left = can wake earlier. Right = suppresses low-speed chatter.");
                    SetFineSlider(4, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel support", "Rolling contact texture that can complement tyre effects.", "Left = cleaner tyre-only feel. Right = more surface/rolling presence.");
                    break;
                case "Suspension":
                    SetFineSlider(1, "SuspVibrationPunch", 0.25, 2.50, 0.25, "Vibration punch", "Makes ongoing suspension motion easier or harder to surface as continuous rumble.", "Left = softer chassis motion. Right = more animated suspension texture.");
                    SetFineSlider(2, "SuspImpactPunch", 0.25, 2.50, 0.25, "Impact punch", "Makes sharp suspension events easier or harder to qualify as distinct kerb, bump, landing, or bottoming hits.", "Left = softer hits. Right = harder, sharper impact events.");
                    SetFineSlider(3, "SuspVibrationMinSpeedKmh", 0, 40, 1, "Vibration min speed", "Minimum speed before suspension vibration is allowed to speak.", "Left = more low-speed texture. Right = less pit/garage/slow chatter.");
                    SetFineSlider(4, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel support", "Road texture that may overlap with suspension on rough surfaces.", "Left = suspension-only focus. Right = more surface grain in the blend.");
                    break;
                case "Brakes":
                    SetFineSlider(1, "ABSGain", 0.25, 2.50, 0.25, "ABS / Lock gain", "Limit/intervention pulses above normal brake feel.", "Left = quieter pulses. Right = stronger threshold warning.");
                    SetFineSlider(2, "SuspensionImpactGain", 0.25, 2.50, 0.25, "Front impact support", "Front compression/kerb events that often happen under braking.", "Left = softer front hits. Right = stronger braking-zone impacts.");
                    SetFineSlider(3, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel under braking", "Surface/rolling texture that can support brake zones.", "Left = cleaner brake cue. Right = more road texture while loaded.");
                    SetFineSlider(4, "GlobalGain", 0.25, 2.50, 0.25, "Global gain", "Shared master output. Use only if the whole rig needs a lift/cut.", "Left = calmer rig. Right = more total output.");
                    break;
                case "Throttle":
                    SetFineSlider(1, "EngineTyresGain", 0.25, 2.50, 0.25, "Engine & Tyres gain", "Pedal-linked tyre/load response under power.", "Left = calmer throttle steering. Right = clearer power/load cue.");
                    SetFineSlider(2, "TyreScrubThrottleBleed", 0, 2, 0.10, "Throttle bleed", "Higher value lets throttle movement support tyre/load texture when tyre telemetry is weak or sparse.", "Left = scrub stays more tyre-only. Right = small pedal movements are easier to feel.");
                    SetFineSlider(3, "TCGain", 0.25, 2.50, 0.25, "TC gain", "Traction-control intervention if/when power is being cut.", "Left = subtle TC. Right = stronger cuts.");
                    SetFineSlider(4, "GlobalGain", 0.25, 2.50, 0.25, "Global gain", "Shared master output. Use sparingly.", "Left = calmer rig. Right = more total output.");
                    break;
                case "Clutch":
                    SetFineSlider(1, "ClutchFreeGain", 0.25, 2.50, 0.25, "Clutch/freewheel gain", "Clutch and freewheel transition authority.", "Left = smoother. Right = more obvious release/contact.");
                    SetFineSlider(2, "GearshiftGain", 0.25, 2.50, 0.25, "Gearshift gain", "Shift thump and gearbox engagement authority.", "Left = softer shifts. Right = harder shift events.");
                    SetFineSlider(3, "EngineTyresGain", 0.25, 2.50, 0.25, "Engine & Tyres gain", "Power/load texture surrounding clutch transitions.", "Left = calmer load. Right = more powertrain/tyre effort.");
                    // Row four for the clutch has no property and an empty label. SetFineSlider
                    // therefore collapses that row, and BindInspectorSlider disables its slider
                    // and shows a dash.
                    SetFineSlider(4, null, 0, 1, 0.10, string.Empty, string.Empty, string.Empty);
                    break;
                case "Powertrain":
                // Gearbox shares the powertrain set, so both kinds show identical sliders here
                // even though DrawRigInspectorPreview draws them differently.
                case "Gearbox":
                    SetFineSlider(1, "EngineTyresGain", 0.25, 2.50, 0.25, "Engine & Tyres gain", "Load and tyre effort around the powertrain.", "Left = calmer power/load texture. Right = more connected drivetrain/tyre feel.");
                    SetFineSlider(2, "GlobalGain", 0.25, 2.50, 0.25, "Global gain", "Shared master output. Use if the whole rig is under/overpowered.", "Left = calmer rig. Right = more total output.");
                    // Tensioner intensity uses its own 0.5–2.0 scale in steps of 0.05, unlike the
                    // 0.25–2.50 gain scale around it.
                    SetFineSlider(3, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "How assertively the mix protects important events from mush.", "Left = more relaxed blend. Right = clearer promoted events.");
                    SetFineSlider(4, "ClutchFreeGain", 0.25, 2.50, 0.25, "Clutch/freewheel gain", "Transition feel around powertrain events.", "Left = smoother. Right = more contact/release sensation.");
                    break;
                case "Chassis":
                    SetFineSlider(1, "ChassisLoadGain", 0.25, 2.50, 0.25, "Chassis Load gain", "Dedicated final gain for sustained body/load tension.", "Left = subtler weight-transfer tension. Right = stronger taut-load presence.");
                    SetFineSlider(2, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel support", "Surface/rolling texture around the chassis.", "Left = cleaner Chassis Load. Right = more road surface in the chassis feel.");
                    SetFineSlider(3, "SuspensionVibrationGain", 0.25, 2.50, 0.25, "Suspension vibration", "Continuous chassis/suspension motion nearby.", "Left = calmer body motion. Right = more chassis movement.");
                    SetFineSlider(4, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "Mix protection around sustained chassis load.", "Left = softer priority. Right = more protected cues.");
                    break;
                case "SideOutput":
                // Side and general output kinds share the four mix-shaping sliders: duck amount,
                // texture floor and hero promote (each 0 to 1 in steps of 0.05) and the release
                // time.
                case "Output":
                    SetFineSlider(1, "STTensionerDuckAmount", 0, 1, 0.05, "ST duck amount", "How much lower-priority layers are reduced when important cues need room.", "Left = fuller blend. Right = more space for hero cues.");
                    SetFineSlider(2, "STTensionerTextureFloor", 0, 1, 0.05, "Texture floor", "Minimum texture bed retained while ducking.", "Left = cleaner silence. Right = more constant texture preserved.");
                    SetFineSlider(3, "STTensionerHeroPromote", 0, 1, 0.05, "Hero promote", "How much important events are lifted above the mix.", "Left = flatter mix. Right = stronger event focus.");
                    // Release time is in milliseconds, 50–600 in steps of 10, and its readout
                    // still uses the two-decimal format, e.g. "250.00".
                    SetFineSlider(4, "STTensionerDuckReleaseMs", 50, 600, 10, "Duck release ms", "How quickly the mix recovers after a promoted cue.", "Left = faster recovery. Right = smoother/slower return.");
                    break;
                case "Seat":
                    SetFineSlider(1, "EngineTyresGain", 0.25, 2.50, 0.25, "Engine & Tyres gain", "Power/load tension felt through seat/backrest when mapped.", "Left = calmer rear load. Right = more power/tyre effort.");
                    SetFineSlider(2, "SuspensionVibrationGain", 0.25, 2.50, 0.25, "Rear suspension vibration", "Continuous rear chassis motion if routed into the seat.", "Left = calmer seat. Right = more chassis movement.");
                    SetFineSlider(3, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "How strongly the mix keeps seat events readable.", "Left = relaxed blend. Right = clearer seat/backrest events.");
                    SetFineSlider(4, "GlobalGain", 0.25, 2.50, 0.25, "Global gain", "Shared master output. Use sparingly.", "Left = calmer rig. Right = more total output.");
                    break;
                // The default set covers "Overview" and any kind without its own case, with four
                // broad gains: road, suspension vibration, suspension impact and engine/tyres.
                default:
                    SetFineSlider(1, "RoadFeelGain", 0.25, 2.50, 0.25, "Road Feel gain", "Rolling/surface texture baseline.", "Left = smoother road. Right = more surface detail.");
                    SetFineSlider(2, "SuspensionVibrationGain", 0.25, 2.50, 0.25, "Suspension Vibration gain", "Continuous chassis movement.", "Left = calmer. Right = more chassis activity.");
                    SetFineSlider(3, "SuspensionImpactGain", 0.25, 2.50, 0.25, "Suspension Impact gain", "Compact hit authority.", "Left = softer hits. Right = stronger impacts.");
                    SetFineSlider(4, "EngineTyresGain", 0.25, 2.50, 0.25, "Engine & Tyres gain", "Tyre/load effort around throttle and cornering.", "Left = calmer. Right = more tyre/load tension.");
                    break;
            }
        }

        /// <summary>
        /// Looks up the named controls of fine row 1 to 4 and passes them on to
        /// BindInspectorSlider. An index outside 1–4 leaves every control null, so nothing is
        /// changed: the row and feel steps are skipped, and BindInspectorSlider returns after
        /// finding no slider.
        /// </summary>
        private void SetFineSlider(int index, string propertyName, double minimum, double maximum, double tick, string label, string hint, string feel)
        {
            StackPanel row = null;
            Slider slider = null;
            TextBlock valueBlock = null;
            TextBlock labelBlock = null;
            TextBlock hintBlock = null;
            TextBlock feelBlock = null;

            switch (index)
            {
                case 1:
                    row = RigInspectorFineRow1; slider = RigInspectorFineSlider1; valueBlock = RigInspectorFineValue1; labelBlock = RigInspectorFineLabel1; hintBlock = RigInspectorFineHint1; feelBlock = RigInspectorFineFeel1; break;
                case 2:
                    row = RigInspectorFineRow2; slider = RigInspectorFineSlider2; valueBlock = RigInspectorFineValue2; labelBlock = RigInspectorFineLabel2; hintBlock = RigInspectorFineHint2; feelBlock = RigInspectorFineFeel2; break;
                case 3:
                    row = RigInspectorFineRow3; slider = RigInspectorFineSlider3; valueBlock = RigInspectorFineValue3; labelBlock = RigInspectorFineLabel3; hintBlock = RigInspectorFineHint3; feelBlock = RigInspectorFineFeel3; break;
                case 4:
                    row = RigInspectorFineRow4; slider = RigInspectorFineSlider4; valueBlock = RigInspectorFineValue4; labelBlock = RigInspectorFineLabel4; hintBlock = RigInspectorFineHint4; feelBlock = RigInspectorFineFeel4; break;
            }

            // Row visibility follows the label, not the property name. A blank label hides the row
            // even if a property was given, and a labelled row with no property stays visible in
            // its disabled state.
            if (row != null) row.Visibility = string.IsNullOrWhiteSpace(label) ? Visibility.Collapsed : Visibility.Visible;
            // The feel text is set before binding so it matches the row even when the slider is
            // null.
            if (feelBlock != null) feelBlock.Text = feel ?? string.Empty;
            BindInspectorSlider(slider, valueBlock, labelBlock, hintBlock, propertyName, minimum, maximum, tick, label, hint);
        }

        /// <summary>
        /// Fills the family tag, the two feel lines and the profile hint. A null argument clears
        /// that text instead of leaving the previous value.
        /// </summary>
        private void SetInspectorDetailText(string family, string primaryFeel, string secondaryFeel, string profileHint)
        {
            if (RigInspectorFamilyTag != null) RigInspectorFamilyTag.Text = family ?? string.Empty;
            if (RigInspectorPrimaryFeelText != null) RigInspectorPrimaryFeelText.Text = primaryFeel ?? string.Empty;
            if (RigInspectorSecondaryFeelText != null) RigInspectorSecondaryFeelText.Text = secondaryFeel ?? string.Empty;
            if (RigInspectorProfileHint != null) RigInspectorProfileHint.Text = profileHint ?? string.Empty;
        }

        /// <summary>
        /// Repaints the preview canvas for a kind. It first clears the canvas and draws the shared
        /// ground plane, then adds the kind's own shapes on top. The cases use the same kind
        /// strings NormalizeRigInspectorKind returns. "Overview", null and unknown kinds get the
        /// overview drawing, and Throttle and Clutch share one pedal drawing that differs only in
        /// its two arguments. Nothing happens if the canvas is absent.
        /// </summary>
        private void DrawRigInspectorPreview(string kind)
        {
            if (RigInspectorPreviewCanvas == null) return;
            // Without clearing first, each call would stack a new drawing over the old one,
            // because the helpers only ever add children.
            RigInspectorPreviewCanvas.Children.Clear();

            // Shared surface: subtle ground plane/haptic bed.
            AddPoly("#12000000", "#221E1E1E", 1, new Point(18, 208), new Point(244, 208), new Point(214, 228), new Point(42, 228));
            // A thin line just above the ground polygon acts as the plane's top edge. It is drawn
            // before the kind-specific shapes so they sit over it.
            AddLine(30, 206, 230, 206, "#33484035", 1.0);

            switch (kind)
            {
                case "FrontOutput":
                    DrawFrontOutputPreview();
                    break;
                case "RearOutput":
                    DrawRearOutputPreview();
                    break;
                case "SideOutput":
                    DrawSideOutputPreview();
                    break;
                case "Tyres":
                    DrawTyrePreview();
                    break;
                case "Suspension":
                    DrawSuspensionPreview();
                    break;
                case "Brakes":
                    DrawBrakePreview();
                    break;
                case "Throttle":
                    DrawPedalPreview("Throttle", 0);
                    break;
                case "Clutch":
                    DrawPedalPreview("Clutch", 2);
                    break;
                case "Gearbox":
                    DrawGearboxPreview();
                    break;
                case "Powertrain":
                    DrawPowertrainPreview();
                    break;
                case "Chassis":
                    DrawChassisPreview();
                    break;
                case "Output":
                    DrawOutputPreview();
                    break;
                case "Seat":
                    DrawSeatPreview();
                    break;
                default:
                    DrawOverviewPreview();
                    break;
            }
        }

        /// <summary>
        /// Front schematic: two wheels joined by a horizontal bar, two framed uprights, round
        /// markers at the outer wheels and a thick line between the uprights, with captions for the
        /// front blend of brake, suspension, road and front chassis load.
        /// </summary>
        private void DrawFrontOutputPreview()
        {
            AddText("front mix", 22, 18, 12, "#FFD4B05C");
            DrawWheel3D(26, 60, 42, 78);
            DrawWheel3D(190, 60, 42, 78);
            AddRect(78, 78, 106, 22, "#FF1A1A1A", "#555A5A5A", 1, 6);
            AddRect(92, 52, 22, 76, "#331E1E1E", "#FF94804D", 2, 5);
            AddRect(156, 52, 22, 76, "#331E1E1E", "#FF94804D", 2, 5);
            AddEllipse(48, 86, 25, 25, "#55222222", "#FFB89B55", 2.0);
            AddEllipse(212, 86, 25, 25, "#55222222", "#FFB89B55", 2.0);
            AddLine(114, 90, 156, 90, "#FFB89B55", 3.0);
            AddText("brake + suspension + road", 64, 157, 10, "#FFBBBBBB");
            AddText("Chassis Load front", 78, 173, 10, "#FF888888");
        }

        /// <summary>
        /// Rear schematic: two wheels either side of a wider body with a framed centre block and an
        /// inner highlight for the drivetrain, two angled links down toward the wheels, and
        /// captions for rear tyres, drivetrain, gearbox and rear chassis.
        /// </summary>
        private void DrawRearOutputPreview()
        {
            AddText("rear mix", 22, 18, 12, "#FFD4B05C");
            DrawWheel3D(24, 72, 46, 82);
            DrawWheel3D(194, 72, 46, 82);
            AddRect(78, 82, 106, 34, "#FF1A1A1A", "#555A5A5A", 1, 7);
            AddRect(96, 52, 72, 48, "#55222222", "#FF94804D", 2, 7);
            AddRect(114, 68, 36, 20, "#AA6E603F", "#FFB89B55", 1, 4);
            AddLine(78, 100, 64, 114, "#FF94804D", 3.0);
            AddLine(184, 100, 202, 114, "#FF94804D", 3.0);
            AddText("rear tyres + drivetrain", 68, 158, 10, "#FFBBBBBB");
            AddText("gearbox + chassis rear", 70, 174, 10, "#FF888888");
        }

        /// <summary>
        /// Lateral schematic: a long rounded bar with a filled circle at each end, a thick line
        /// through them and two faint vertical markers, with captions about left/right tension and
        /// corner pads.
        /// </summary>
        private void DrawSideOutputPreview()
        {
            AddText("side/lateral", 22, 18, 12, "#FFD4B05C");
            AddRect(48, 74, 166, 42, "#FF1E1E1E", "#44444444", 1, 10);
            AddEllipse(35, 80, 34, 34, "#AA6E603F", "#FFB89B55", 2.0);
            AddEllipse(194, 80, 34, 34, "#AA6E603F", "#FFB89B55", 2.0);
            AddLine(64, 98, 198, 98, "#FF94804D", 4.0);
            AddLine(88, 70, 88, 126, "#556E603F", 2.0);
            AddLine(174, 70, 174, 126, "#556E603F", 2.0);
            AddText("future L/R tension", 76, 151, 10, "#FFBBBBBB");
            AddText("4-corner / haptic pads", 75, 167, 10, "#FF888888");
        }

        /// <summary>
        /// Tyre schematic: four nested ellipses forming tyre, rim and hub, four short spokes from
        /// the hub, a contact patch polygon under the tyre, and three horizontal lines to its right
        /// labelled as scrub and load/slip tension.
        /// </summary>
        private void DrawTyrePreview()
        {
            AddText("wheel + tyre", 20, 15, 12, "#FFD4B05C");
            AddEllipse(42, 44, 104, 142, "#FF090909", "#FF5A5A5A", 2.0);
            AddEllipse(53, 57, 82, 116, "#FF151515", "#FF333333", 2.0);
            AddEllipse(72, 83, 44, 62, "#FF242424", "#FF94804D", 2.0);
            AddEllipse(82, 97, 24, 34, "#AA6E603F", "#FFB89B55", 2.0);
            AddLine(94, 98, 94, 70, "#6694804D", 2.0);
            AddLine(94, 130, 94, 158, "#6694804D", 2.0);
            AddLine(82, 114, 58, 116, "#6694804D", 2.0);
            AddLine(108, 114, 132, 116, "#6694804D", 2.0);
            AddPoly("#BB6E603F", "#FFB89B55", 2, new Point(60, 176), new Point(134, 176), new Point(152, 192), new Point(44, 192));
            AddLine(158, 92, 224, 92, "#996E603F", 3.0);
            AddLine(158, 120, 224, 120, "#FF94804D", 4.0);
            AddLine(158, 148, 224, 148, "#996E603F", 3.0);
            AddText("scrub", 166, 72, 10, "#FFBBBBBB");
            AddText("load/slip tension", 154, 164, 10, "#FF888888");
        }

        /// <summary>
        /// Suspension schematic: a two-layer diagonal strut (a wide dark line under a thin coloured
        /// one), a zigzag spring, an upright block with a hub circle, and three arms reaching out
        /// to a wheel marker. Its captions sit lower than in the other drawings, at y 198 and 214.
        /// </summary>
        private void DrawSuspensionPreview()
        {
            AddText("coilover + upright", 20, 15, 12, "#FFD4B05C");
            AddLine(82, 38, 122, 170, "#FF555555", 5.0);
            AddLine(82, 38, 122, 170, "#FF94804D", 1.5);
            // Each pass draws one zigzag: out from the left to the right and back, spanning 16 px
            // of height. Starts step 11 px apart, from y 54 to y 142, so neighbouring zigzags
            // overlap by 5 px and the spring ends at y 158.
            for (int i = 0; i < 9; i++)
            {
                double y = 54 + i * 11;
                AddLine(62, y, 112, y + 8, "#FF6E603F", 2.0);
                AddLine(112, y + 8, 72, y + 16, "#FF6E603F", 2.0);
            }
            AddRect(110, 78, 26, 86, "#FF191919", "#FFB89B55", 2, 5);
            AddEllipse(116, 112, 18, 18, "#AA6E603F", "#FFB89B55", 2.0);
            AddLine(124, 122, 212, 154, "#FF4A4A4A", 5.0);
            AddLine(124, 128, 206, 190, "#FF4A4A4A", 4.0);
            AddLine(124, 120, 204, 82, "#FF4A4A4A", 3.0);
            AddEllipse(204, 134, 28, 28, "#AA6E603F", "#FF94804D", 2.0);
            AddText("vibration = motion", 40, 198, 10, "#FFBBBBBB");
            AddText("impact = compact compression edge", 40, 214, 10, "#FF888888");
        }

        /// <summary>
        /// Brake schematic: three nested ellipses for disc and hub, a caliper block at the disc's
        /// edge, a line out to a slanted pedal-like polygon, and a thick stroke beneath it,
        /// captioned "bite" and "ABS / lock pulse".
        /// </summary>
        private void DrawBrakePreview()
        {
            AddText("brake + hub", 20, 15, 12, "#FFD4B05C");
            AddEllipse(32, 44, 114, 132, "#FF0B0B0B", "#FF4A4A4A", 2.0);
            AddEllipse(54, 66, 72, 88, "#FF202020", "#FF777777", 2.0);
            AddEllipse(70, 84, 40, 52, "#FF2A2A2A", "#FFB89B55", 2.0);
            AddRect(104, 88, 28, 50, "#AA6E603F", "#FFB89B55", 2, 5);
            AddLine(128, 112, 210, 88, "#FF94804D", 4.0);
            AddPoly("#331E1E1E", "#FF94804D", 2, new Point(184, 68), new Point(214, 74), new Point(204, 142), new Point(170, 134));
            AddLine(168, 142, 214, 166, "#996E603F", 5.0);
            AddText("bite", 154, 54, 10, "#FFBBBBBB");
            AddText("ABS / lock pulse", 138, 184, 10, "#FF888888");
        }
    }
}
