/*
 * Fills the rig inspector's text and controls when a rig marker or zone is selected.
 * TryUpdateGoldRigSelection maps a marker key to four strings (title, description, linked effects
 * and output-property guidance), writes them through SetRigSelection, and reports whether it
 * recognised the key. ConfigureRigInspector turns a key plus the stored zone label into a kind
 * string and draws the preview for that kind. It then sets focus and detail text, binds the two
 * shared sliders to named settings and configures the fine controls. The compatibility surface is
 * hidden at the end, even when one of those steps throws. Neither method calls the other, so a
 * caller that wants both the selection text and the inspector controls must call each one.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Writes the four selection text blocks in one call. A null argument becomes empty text,
        /// so the text from the previous selection never stays on screen because of a null. Each
        /// control is checked on its own, so if one is absent the other three still update and
        /// nothing throws.
        /// </summary>
        private void SetRigSelection(string title, string body, string effects, string properties)
        {
            // Each null check covers only its own control, so a missing title does not stop the
            // body, effects or properties from being written.
            if (RigSelectionTitle != null)
                RigSelectionTitle.Text = title ?? string.Empty;

            if (RigSelectionBody != null)
                RigSelectionBody.Text = body ?? string.Empty;

            if (RigSelectionEffects != null)
                RigSelectionEffects.Text = effects ?? string.Empty;

            if (RigSelectionProperties != null)
                RigSelectionProperties.Text = properties ?? string.Empty;
        }
        /// <summary>
        /// Returns true after writing selection text for a recognised marker key, and false, with
        /// nothing written, for any other key. The key is dereferenced by IndexOf before any
        /// matching, so callers must pass a non-null key. Pad keys are matched first by substring.
        /// All other keys need an exact match in the switch, and each case passes a fixed title (or
        /// a title picked by a ternary), description, effect list and output hint.
        /// </summary>
        private bool TryUpdateGoldRigSelection(string key)
        {
            // IndexOf with OrdinalIgnoreCase matches "SeatPad" anywhere in the key and in any
            // case, so keys such as "rearseatpad2" or "SeatPad_Extra" land here. Because this test
            // runs before the backrest test, a key containing both words is treated as a seat pad.
            if (key.IndexOf("SeatPad", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The title is not fixed: BuildRigPadLabel receives the whole key along with the
                // generic "Seat haptic pad" label, so different pad keys can show different titles
                // while sharing the same body, effects and property text.
                SetRigSelection(BuildRigPadLabel(key, "Seat haptic pad"), "Seat haptic pad zone. This is a setup-assistant-ready physical mapping target for seat-bottom pads, pucks, or compact transducers.", "Chassis Load rear/global, Engine, Drivetrain, Gearshift, Suspension rear, rear tyre effort", "Future test pulse target: verify which physical seat pad responds, then map software channels in SimHub without forcing rewiring.");
                return true;
            }

            // Same substring rule as the seat test, applied to "BackrestPad"; it is only reached
            // when the key does not contain "SeatPad".
            if (key.IndexOf("BackrestPad", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                SetRigSelection(BuildRigPadLabel(key, "Backrest haptic pad"), "Backrest haptic pad zone. This is a setup-assistant-ready physical mapping target for 4-pad or 6-pad backrest hardware.", "Engine, Drivetrain, Gearshift, Chassis Load rear/global, Suspension rear, rear body movement", "Future test pulse target: verify which physical backrest pad responds, then map software channels in SimHub without forcing rewiring.");
                return true;
            }

            // A C# string switch compares ordinally and is case-sensitive, unlike the pad tests
            // above. For example, "goldtopfrontcentre" matches no case and falls through to the
            // default, which returns false.
            switch (key)
            {
                // The four corner nodes follow one pattern. Each lists its own corner's suspension
                // vibration, impact and tyre properties, then the shared axle-level tyre and
                // ChassisLoad intensity for its end. Front corners point to FrontIntensity and
                // rear corners to RearIntensity.
                case "GoldTopOutputFrontLeft":
                    SetRigSelection("Front-left gold output node", "Individual top-view output node for the front-left physical channel. This is a future setup/test-pulse target and a quick way to inspect what should be routed to the front-left corner.", "Suspension Vibration FL, Suspension Impact FL, Tyre Scrub FL/front, Brake Feel front, ABS / Lock front, Road Feel front, Chassis Load front/left", "Useful final outputs: EVLEREN.Suspension.VibrationFL, EVLEREN.Suspension.ImpactFL, EVLEREN.Tyres.FL.Intensity, EVLEREN.Tyres.Front.Intensity, EVLEREN.ChassisLoad.FrontIntensity.");
                    return true;

                case "GoldTopOutputFrontRight":
                    SetRigSelection("Front-right gold output node", "Individual top-view output node for the front-right physical channel. Useful for front-right routing, future channel verification, and 4-corner setup work.", "Suspension Vibration FR, Suspension Impact FR, Tyre Scrub FR/front, Brake Feel front, ABS / Lock front, Road Feel front, Chassis Load front/right", "Useful final outputs: EVLEREN.Suspension.VibrationFR, EVLEREN.Suspension.ImpactFR, EVLEREN.Tyres.FR.Intensity, EVLEREN.Tyres.Front.Intensity, EVLEREN.ChassisLoad.FrontIntensity.");
                    return true;

                case "GoldTopOutputRearLeft":
                    SetRigSelection("Rear-left gold output node", "Individual top-view output node for the rear-left physical channel. This is the natural routing/checkpoint target for rear-left traction, suspension, and chassis cues.", "Suspension Vibration RL, Suspension Impact RL, Tyre Scrub RL/rear, Engine & Tyres, TC, Drivetrain, Gearshift, Chassis Load rear/left", "Useful final outputs: EVLEREN.Suspension.VibrationRL, EVLEREN.Suspension.ImpactRL, EVLEREN.Tyres.RL.Intensity, EVLEREN.Tyres.Rear.Intensity, EVLEREN.ChassisLoad.RearIntensity.");
                    return true;

                case "GoldTopOutputRearRight":
                    SetRigSelection("Rear-right gold output node", "Individual top-view output node for the rear-right physical channel. Mirrors rear-left routing and future channel test-pulse behaviour.", "Suspension Vibration RR, Suspension Impact RR, Tyre Scrub RR/rear, Engine & Tyres, TC, Drivetrain, Gearshift, Chassis Load rear/right", "Useful final outputs: EVLEREN.Suspension.VibrationRR, EVLEREN.Suspension.ImpactRR, EVLEREN.Tyres.RR.Intensity, EVLEREN.Tyres.Rear.Intensity, EVLEREN.ChassisLoad.RearIntensity.");
                    return true;

                // The centre markers name effect families and describe outputs in words rather
                // than listing exact property names, unlike the corner nodes above.
                case "GoldTopRearCentre":
                    SetRigSelection("Rear tyre / rear shaker marker", "Individual rear-area gold marker in the top view. Treat this as a rear tyre/rear chassis sensation anchor rather than raw telemetry.", "Engine & Tyres, Tyre Scrub rear, Traction Control, Suspension rear, Chassis Load rear, Drivetrain", "Useful final outputs: rear tyre final intensity, rear suspension final outputs, ChassisLoad.RearIntensity, Drivetrain/Gearshift where mapped to rear or seat zones.");
                    return true;

                case "GoldTopFrontCentre":
                    SetRigSelection("Front tyre / front shaker marker", "Individual front-area gold marker in the top view. Good for checking front tyre, brake, suspension, and front chassis routing concepts.", "Tyre Scrub front, Brake Feel, ABS / Lock, Suspension front, Road Feel front, Chassis Load front", "Useful final outputs: front tyre final intensity, BrakeFeel/ABS front outputs, front suspension final outputs, ChassisLoad.FrontIntensity.");
                    return true;

                // The properties text here names RPM, limiter proof, clutch normaliser and source
                // confidence only as values that are not offered as public outputs.
                case "GoldTopPowertrain":
                    SetRigSelection("Engine / drivetrain gold marker", "Individual powertrain marker. This is the game-like entry point for engine presence, drivetrain final-band cues, shift events, and future powertrain setup controls.", "Engine, Drivetrain, Gearshift, Engine & Tyres, clutch/shift transients", "Expose final powertrain effect lanes only. RPM, limiter proof, clutch normalizer, and source confidence stay internal/dev trace concepts.");
                    return true;

                case "GoldTopSeatSide":
                    SetRigSelection("Seat-side gold marker", "Individual seat-side output marker in the top view. Useful for rear/seat haptics, backrest/seat-side pads, and future setup assistant channel checks.", "Engine, Drivetrain, Gearshift, Chassis Load rear, Suspension rear, Engine & Tyres, TC", "Useful final outputs: Drivetrain, Gearshift, Engine, ChassisLoad.RearIntensity, rear suspension outputs, rear tyre final outputs.");
                    return true;

                // Three labels share one body, effect list and property text; only the title
                // differs. The nested ternary checks Upper, then Middle, and anything else gets
                // the lower title. For example, "GoldTopPedalLower" fails both equality tests and
                // shows "Lower pedal gold marker".
                case "GoldTopPedalUpper":
                case "GoldTopPedalLower":
                case "GoldTopPedalMiddle":
                    SetRigSelection(key == "GoldTopPedalUpper" ? "Upper pedal gold marker" : (key == "GoldTopPedalMiddle" ? "Middle pedal gold marker" : "Lower pedal gold marker"), "Individual pedal marker. Exact pedal role can be assigned later in the Setup Assistant, but it already gives us a clean target for brake-only, throttle-only, clutch-only, or pedal-plate workflows.", "Brake Feel, ABS / Lock, Chassis Load front under braking, future throttle/clutch pedal cues", "Current public routing should use final BrakeFeel/ABS outputs and ChassisLoad.FrontIntensity where useful. Raw pedal input values should stay out of normal public properties.");
                    return true;

                // Two hardpoint keys share one description. The ternary tests only for the upper
                // key, so the lower key takes the else branch.
                case "GoldTopFrontUpperHardpoint":
                case "GoldTopFrontLowerHardpoint":
                    SetRigSelection(key == "GoldTopFrontUpperHardpoint" ? "Front upper chassis hardpoint" : "Front lower chassis hardpoint", "Individual front chassis/suspension hardpoint marker. Useful as a visual anchor for front suspension, brake load, road texture, and front chassis-load tuning.", "Suspension Vibration front, Suspension Impact front, Brake Feel, ABS / Lock, Road Feel front, Chassis Load front", "Useful final outputs: front suspension final outputs, brake/ABS final outputs, road front output, ChassisLoad.FrontIntensity.");
                    return true;

                // The ternary tests for the front key, so "GoldSidePedalPlateRear" takes the else
                // branch and gets the rear title, even though its case label is listed first.
                case "GoldSidePedalPlateRear":
                case "GoldSidePedalPlateFront":
                    SetRigSelection(key == "GoldSidePedalPlateFront" ? "Pedal-plate front gold marker" : "Pedal-plate rear gold marker", "Individual pedal-plate marker in side view. This is the future setup/test-pulse anchor for pedal plate shakers or front-mounted transducers.", "Brake Feel, ABS / Lock, Chassis Load front, Road Feel front, future throttle/clutch pedal cues", "Useful final outputs: BrakeFeel/ABS final outputs, ChassisLoad.FrontIntensity, front road/suspension final outputs where the physical install supports it.");
                    return true;

                // The linkage marker lists only pedal-local effects and leaves out the chassis and
                // road lanes that the pedal-plate markers include.
                case "GoldSidePedalLink":
                    SetRigSelection("Pedal linkage gold marker", "Individual pedal linkage marker. Good visual target for pedal-local sensations rather than whole-rig chassis effects.", "Brake Feel, ABS / Lock, future per-pedal throttle/clutch cues", "Keep this tied to final pedal/brake cues. Raw throttle/brake/clutch inputs remain internal or diagnostic-only.");
                    return true;

                case "GoldSideWheelbaseRail":
                    SetRigSelection("Wheelbase / front chassis gold marker", "Individual front chassis/wheelbase marker. Useful for steering-column area haptics, front suspension cues, front chassis load, and brake texture routing.", "Suspension front, Road Feel front, Brake Feel, ABS / Lock, Chassis Load front, possibly Engine/Drivetrain where mapped intentionally", "Use final front/chassis outputs only. This should not expose wheel speed, raw acceleration, or normalizer plumbing as public properties.");
                    return true;

                // The under-seat, seat-base and backrest markers overlap heavily in their effect
                // lists. They differ mainly in wording and in whether global ChassisLoad.Intensity
                // is offered alongside RearIntensity.
                case "GoldSideUnderSeat":
                    SetRigSelection("Under-seat gold marker", "Individual under-seat marker. This is a strong general-purpose anchor for whole-car presence, drivetrain, chassis load, and rear suspension cues.", "Engine, Drivetrain, Gearshift, Chassis Load rear/global, Suspension rear, Engine & Tyres", "Useful final outputs: Engine/Drivetrain/Gearshift, ChassisLoad.Intensity or RearIntensity, rear suspension outputs, rear tyre final outputs.");
                    return true;

                case "GoldSideSeatBaseDot":
                    SetRigSelection("Seat-base gold marker", "Small individual seat-base marker. Useful for fine-grained seat pad or compact puck workflows later without exposing internal telemetry.", "Chassis Load rear/global, Engine, Drivetrain, Suspension rear, Gearshift", "Use final routed outputs only. Setup Assistant can later turn this into a real channel test-pulse target.");
                    return true;

                case "GoldSideBackrest":
                    SetRigSelection("Backrest gold marker", "Individual backrest marker. Good target for seat-back pucks, rear chassis energy, drivetrain presence, and future haptic pad setup.", "Engine, Drivetrain, Gearshift, Chassis Load rear/global, Suspension rear", "Useful final outputs: Engine/Drivetrain/Gearshift, ChassisLoad.RearIntensity or Intensity, rear suspension outputs.");
                    return true;

                case "GoldSideRearOutput":
                    SetRigSelection("Rear output gold marker", "Individual rear-side output marker. This can represent a rear rig shaker, seat-frame transducer, or rear channel endpoint in the Setup Assistant.", "Suspension rear, Tyre Scrub rear, Engine & Tyres, TC, Drivetrain, Gearshift, Chassis Load rear", "Useful final outputs: rear suspension final outputs, rear tyre final outputs, Drivetrain/Gearshift, ChassisLoad.RearIntensity.");
                    return true;

                case "BackrestPadLeft":
                case "BackrestPadRight":
                    SetRigSelection(key == "BackrestPadLeft" ? "Left backrest haptic pad" : "Right backrest haptic pad", "Backrest haptic-pad zone. Useful for sustained Chassis Load, rear/body tension, drivetrain presence, and setup-assistant channel checks without forcing rewiring.", "Chassis Load, rear suspension/body motion, drivetrain/gearshift presence, rear tyre load where intentionally routed", "Recommended final lanes: EVLEREN.ChassisLoad.LeftIntensity/RightIntensity or RearIntensity, plus rear suspension and drivetrain lanes when the physical profile supports them.");
                    return true;

                case "SeatPadLeft":
                case "SeatPadRight":
                    SetRigSelection(key == "SeatPadLeft" ? "Left seat-bottom haptic pad" : "Right seat-bottom haptic pad", "Seat-bottom haptic-pad zone. Use this to reason about left/right seat pucks or pads before the Setup Assistant maps the actual audio channels.", "Chassis Load side/rear, rear suspension/body motion, Engine & Tyres, drivetrain, gearshift", "Recommended final lanes: EVLEREN.ChassisLoad.LeftIntensity/RightIntensity or RearIntensity, rear suspension outputs, and powertrain lanes where intentionally mapped.");
                    return true;

                // Unknown keys write nothing and return false, so the existing selection text
                // stays as it was and the caller learns that no gold text applied.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rebuilds the inspector panel for a selected key. It works out a kind, draws its preview,
        /// then in the switch writes the focus text, the detail text and both slider bindings for
        /// that kind. Fine controls are configured for the same kind afterwards. Every case,
        /// default included, calls SetInspectorFocus, SetInspectorDetailText and
        /// BindInspectorSlider for both sliders, so the shared controls are fully rewritten for
        /// whichever kind is chosen.
        /// </summary>
        private void ConfigureRigInspector(string key)
        {
            // Any exception from the normalisation, the drawing, the bindings or the fine-control
            // setup is caught without rethrowing. Steps that already ran stay applied and the
            // later ones are skipped, so after a failure the panel can hold a partial update for
            // the new kind.
            try
            {
                // The kind comes from both the key and the _selectedRigZoneLabel field, so the
                // same key can produce a different kind when the stored zone label differs. That
                // field must be set before this call if it is meant to affect the result.
                var kind = NormalizeRigInspectorKind(key, _selectedRigZoneLabel);
                // The preview is drawn from the normalised kind before any text or slider changes,
                // so it reflects the same kind the switch below acts on.
                DrawRigInspectorPreview(kind);
                // Only the listed kind strings get a dedicated layout. Any other value, including
                // null (a string switch sends null to default here), shows the rig overview with
                // the global controls.
                switch (kind)
                {
                    case "FrontOutput":
                        SetInspectorFocus("Front output mix", "Tyre, brake, suspension, road and front chassis cues converge here.");
                        SetInspectorDetailText("Front", "Drag right for stronger brake/front-road presence; left keeps the front calmer.", "Drag right for harder front hits; left keeps bumps softer.", "Standard profile links: Brake Feel, ABS/Lock, Tyre Scrub front, Suspension front, Road Feel - Front, Chassis Load front.");
                        // The setting is named by a plain string, so it must match the target
                        // setting exactly, and the compiler does not catch a rename. The three
                        // numbers follow one pattern in every call: a low value, a high value and
                        // an increment. Here 0.25 to 2.5 in steps of 0.25 gives ten positions.
                        // BrakeFeelGain is bound again under Brakes, so both views point at one
                        // setting name.
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "BrakeFeelGain", 0.25, 2.5, 0.25, "Brake Feel gain", "General front brake bite and braking texture.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "SuspensionImpactGain", 0.25, 2.5, 0.25, "Suspension Impact gain", "Front bump/kerb/compression punch shared with rear impact tuning.");
                        break;

                    case "RearOutput":
                        SetInspectorFocus("Rear output mix", "Rear tyre effort, powertrain cues, rear suspension and rear chassis load converge here.");
                        SetInspectorDetailText("Rear", "Drag right for stronger rear tyre/power effort; left keeps rear load calmer.", "Drag right for harder shift/drivetrain events; left keeps them more subtle.", "Standard profile links: Engine & Tyres rear, TC rear, Tyre Scrub rear, Suspension rear, Drivetrain, Gearbox - Shifts, Chassis Load rear.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "EngineTyresGain", 0.25, 2.5, 0.25, "Engine & Tyres gain", "Throttle-linked tyre/load effort and rear traction tension.");
                        // GearshiftGain is bound under RearOutput, Clutch, Gearbox, Powertrain and
                        // Seat, so all these views name one setting rather than separate per-zone
                        // values. Only the label and hint text change between them.
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "GearshiftGain", 0.25, 2.5, 0.25, "Gearbox shift gain", "Shift thump and engagement authority on rear/seat-heavy rigs.");
                        break;


                    // Side output has no lateral setting of its own. It binds the same two
                    // settings as the Output and default cases, GlobalGain and
                    // STTensionerMasterIntensity, under its own wording.
                    case "SideOutput":
                        SetInspectorFocus("Side / lateral output", "Future left-right/lateral routing target for 4-corner, haptic-pad and Chassis Load work.");
                        SetInspectorDetailText("Sides", "Drag right for more overall lateral/side presence once mapped; left keeps side cues calmer.", "Drag right for stronger ST prioritisation; left keeps the mix less assertive.", "Profile note: left/right physical output is not required yet. This is a setup-assistant landing zone for later side/lateral mapping.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GlobalGain", 0.25, 2.5, 0.25, "Global gain", "Temporary shared strength until dedicated side/lateral mapping exists.");
                        // The ST Tensioner uses a narrower pattern than the gains: 0.5 to 2.0 in
                        // steps of 0.05, which gives 31 positions.
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "How assertively the mixer protects important cues from mush.");
                        break;
                    case "Tyres":
                        SetInspectorFocus("Tyre/contact patch", "Scrub texture, traction effort, TC and Engine & Tyres tension live here.");
                        SetInspectorDetailText("Tyres", "Drag right for more tyre effort and throttle-steering texture; left keeps tyre/load quieter.", "Drag right to wake tyre scrub sooner near the limit; left waits longer before protesting.", "Standard profile links: Engine & Tyres, Tyre Scrub, TC, Road Feel and the front/rear tyre final intensity properties.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "EngineTyresGain", 0.25, 2.5, 0.25, "Engine & Tyres gain", "How strongly throttle/brake steering and tyre effort come through.");
                        // Tyre Scrub sensitivity runs 0.5 to 1.5 in steps of 0.05, giving 21
                        // positions, much finer than the 0.25 steps used by the gain sliders.
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "TyreScrubSensitivity", 0.5, 1.5, 0.05, "Tyre Scrub sensitivity", "How quickly tyre scrub wakes up around the limit.");
                        break;

                    case "Suspension":
                        SetInspectorFocus("Suspension", "Impact punch and continuous vibration stay separated, but are tuned from the same physical area.");
                        SetInspectorDetailText("Suspension", "Drag right for stronger continuous oscillation/roughness; left keeps chassis motion calmer.", "Drag right for harder kerb/bottoming hits; left keeps impacts less aggressive.", "Standard profile links: Suspension Vibration, Suspension Impacts, Road Feel support and Chassis Load front/rear where mapped.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "SuspensionVibrationGain", 0.25, 2.5, 0.25, "Suspension Vibration gain", "Continuous suspension movement, oscillation, and rough-surface texture.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "SuspensionImpactGain", 0.25, 2.5, 0.25, "Suspension Impact gain", "Discrete bump, kerb, compression, and bottoming-out punch.");
                        break;

                    case "Brakes":
                        SetInspectorFocus("Brake/pedal", "Brake bite, braking texture and ABS/lock pulses are the useful pedal-side cues.");
                        SetInspectorDetailText("Brake", "Drag right for stronger brake bite/pressure texture; left keeps braking feel lighter.", "Drag right for stronger ABS/lock pulses; left keeps intervention less sharp.", "Standard profile links: Brake Feel and ABS/Lock using front/rear final outputs, with optional Chassis Load front.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "BrakeFeelGain", 0.25, 2.5, 0.25, "Brake Feel gain", "General brake bite and pressure texture.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "ABSGain", 0.25, 2.5, 0.25, "ABS / Lock gain", "Wheel-lock or ABS intervention pulses when proof exists.");
                        break;

                    case "Throttle":
                        SetInspectorFocus("Throttle pedal", "Throttle movement, rear tyre effort and powertrain response are the useful throttle-side cues.");
                        SetInspectorDetailText("Throttle", "Drag right for more throttle-linked tyre/load response; left keeps small pedal movements subtler.", "Drag right for stronger traction intervention pulses where present; left keeps TC gentler.", "Standard profile links: Engine & Tyres, Engine, Drivetrain, TC and Chassis Load rear under acceleration.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "EngineTyresGain", 0.25, 2.5, 0.25, "Engine & Tyres gain", "Throttle-linked tyre effort and power/load tension.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "TCGain", 0.25, 2.5, 0.25, "TC gain", "Traction-control intervention strength where proof exists.");
                        break;

                    case "Clutch":
                        SetInspectorFocus("Clutch pedal", "Clutch/freewheel transitions and shift-linked powertrain events live here.");
                        SetInspectorDetailText("Clutch", "Drag right for stronger clutch/freewheel engagement; left keeps clutch transitions softer.", "Drag right for harder shift thumps; left keeps shifts more restrained.", "Standard profile links: Clutch Engagement, Gearbox - Shifts and Drivetrain final lanes.");
                        // Clutch puts ClutchFreeGain on the primary slider and GearshiftGain on
                        // the secondary. Gearbox, Powertrain and Seat use the reverse order, so
                        // the same setting moves between the primary and secondary controls
                        // depending on the kind.
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "ClutchFreeGain", 0.25, 2.5, 0.25, "Clutch / freewheel gain", "Clutch/freewheel and related powertrain transition feel.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "GearshiftGain", 0.25, 2.5, 0.25, "Gearbox shift gain", "Shift thump, engagement, and gear-change event authority.");
                        break;

                    case "Gearbox":
                        SetInspectorFocus("Gearbox / handbrake", "Shift thumps, drivetrain final-band cues and future handbrake/rear-traction workflows belong here.");
                        SetInspectorDetailText("Gearbox", "Drag right for stronger gearshift punch; left keeps shifts more subtle.", "Drag right for stronger clutch/freewheel transitions; left keeps driveline changes softer.", "Standard profile links: Gearbox - Shifts, Drivetrain and Clutch Engagement.");
                        // Gearbox and Powertrain bind the same two settings with the same labels
                        // and hints; only their focus and detail text differ.
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GearshiftGain", 0.25, 2.5, 0.25, "Gearbox shift gain", "Shift thump, engagement, and gear-change event authority.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "ClutchFreeGain", 0.25, 2.5, 0.25, "Clutch / freewheel gain", "Clutch/freewheel and related powertrain transition feel.");
                        break;

                    case "Powertrain":
                        SetInspectorFocus("Engine / drivetrain", "Engine presence, final-band drivetrain, limiter contact and shift cues converge here.");
                        SetInspectorDetailText("Powertrain", "Drag right for stronger shift/driveline events; left keeps them calmer.", "Drag right for stronger clutch/freewheel transitions; left keeps the drivetrain smoother.", "Standard profile links: Engine, Drivetrain, Gearbox - Shifts and Clutch Engagement. Engine/Drivetrain container gain still lives in SimHub profile effects for now.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GearshiftGain", 0.25, 2.5, 0.25, "Gearbox shift gain", "Shift thump, engagement, and gear-change event authority.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "ClutchFreeGain", 0.25, 2.5, 0.25, "Clutch / freewheel gain", "Clutch/freewheel and related powertrain transition feel.");
                        break;

                    case "RoadFeel":
                        SetInspectorFocus("Road Feel", "Rolling surface and speed texture.");
                        SetInspectorDetailText("Road", "More front/rear road texture.", "Higher speed sweep range.", "Tune rolling surface feel without touching suspension impacts.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "RoadFeelGain", 0.25, 2.5, 0.25, "Road Feel gain", "Rolling surface and speed texture strength.");
                        // This is the only binding here with a speed-scale range. From 60 to 260
                        // in steps of 5 gives 41 positions, each 5 km/h apart, going by the
                        // setting's Kmh suffix.
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "RoadFeelFullToneSpeedKmh", 60, 260, 5, "Full-tone speed", "Speed where Road Feel reaches its high-frequency end.");
                        break;

                    case "Chassis":
                        SetInspectorFocus("Chassis Load", "Sustained taut-string load. It should tighten rather than thud or rumble.");
                        SetInspectorDetailText("Chassis", "Drag right for stronger sustained load/tension cues; left keeps weight-transfer pressure subtler.", "Drag right on global only if the whole plugin needs more presence; left if everything is too strong.", "Standard profile links: Chassis Load front/rear/left/right intensity. This is a final-effect gain only; it does not change detection logic or raw telemetry.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "ChassisLoadGain", 0.25, 2.5, 0.25, "Chassis Load gain", "Scales sustained body/load tension after the Chassis Load codec has detected real sustained load. It should feel taut, not like impact or road rumble.");
                        // GlobalGain sits on the secondary slider here but on the primary slider
                        // for the Side, Output and default kinds, so the same setting can appear
                        // in either position.
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "GlobalGain", 0.25, 2.5, 0.25, "Global gain", "Shared master strength for all EVLEREN effects. Use carefully.");
                        break;

                    case "Output":
                        SetInspectorFocus("Generic output zone", "Future setup-assistant target for mapping checks and test pulses.");
                        SetInspectorDetailText("Output", "Drag right for more overall plugin output; left for a calmer rig.", "Drag right for more assertive ST priority; left for a less interventionist mix.", "Profile note: this is a generic output target. Specific front/rear/side zones show more useful component combinations.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GlobalGain", 0.25, 2.5, 0.25, "Global gain", "Shared master strength for all mapped EVLEREN outputs.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "Shared priority/mix assertiveness. Useful, but not per-channel mapping yet.");
                        break;

                    case "Seat":
                        SetInspectorFocus("Seat / backrest", "Whole-car presence, drivetrain, rear suspension and rear chassis load converge here.");
                        SetInspectorDetailText("Seat", "Drag right for stronger seat/backrest shift events; left keeps mechanical cues calmer.", "Drag right for stronger clutch/freewheel transition; left keeps it smoother.", "Standard profile links: Engine, Drivetrain, Gearbox - Shifts, Chassis Load rear/global and rear suspension where intentionally mapped.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GearshiftGain", 0.25, 2.5, 0.25, "Gearbox shift gain", "Useful seat/backrest cue for shift thumps and mechanical transitions.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "ClutchFreeGain", 0.25, 2.5, 0.25, "Clutch / freewheel gain", "Powertrain transition feel often reads well through the seat/backrest.");
                        break;

                    // The default keeps the sliders bound to the two shared, plugin-wide settings,
                    // so the panel still has working controls when no specific zone kind is
                    // recognised.
                    default:
                        SetInspectorFocus("Rig overview", "Click any gold component or rig region to focus the linked effect family.");
                        SetInspectorDetailText("Overview", "Drag right for more overall plugin strength; left for a calmer rig.", "Drag right for more assertive cue prioritisation; left for a more relaxed mix.", "Select a gold region to show the linked Standard profile lanes and safer controls.");
                        BindInspectorSlider(RigInspectorPrimarySlider, RigInspectorPrimaryValue, RigInspectorPrimaryLabel, RigInspectorPrimaryHint, "GlobalGain", 0.25, 2.5, 0.25, "Global gain", "Overall strength for all EVLEREN effects.");
                        BindInspectorSlider(RigInspectorSecondarySlider, RigInspectorSecondaryValue, RigInspectorSecondaryLabel, RigInspectorSecondaryHint, "STTensionerMasterIntensity", 0.5, 2.0, 0.05, "ST Tensioner intensity", "Shared priority/mix assertiveness.");
                        break;
                }
                // Runs for every kind, default included, and gets the same normalised kind used
                // for the preview and the sliders.
                ConfigureInspectorFineControls(kind);

                // The compatibility surface is hidden after a successful update, and the catch
                // block below hides it too, so it is hidden once this method returns unless the
                // hide call itself throws.
                HideRigInspectorCompatibilitySurface();
            }
            catch
            {
                // Hiding here keeps the compatibility surface hidden even when an earlier step
                // threw. If this call also throws inside the catch block, that exception is not
                // caught and leaves the method.
                HideRigInspectorCompatibilitySurface();
            }
        }
    }
}
