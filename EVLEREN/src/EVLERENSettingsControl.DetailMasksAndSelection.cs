/*
 * Drives the rig detail view in the settings control. For a zone key and label, it collapses the
 * four directional masks, decides which wheel corners and which centre controls to show, and
 * toggles the matching elements in fixed groups. A separate path turns the key and the stored
 * label into description text through SetRigSelection. That path tries label matches first, then
 * TryUpdateGoldRigSelection, then a fixed switch on the key. The selected zone button lives in
 * _selectedRigZoneButton, so only one button carries the highlight at a time. Most UI steps sit
 * inside try/catch, so a failing visual step is swallowed instead of propagating.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// Collapses all four directional masks at once, then recomputes which corner and centre
        /// elements are visible for this key and label. This method never shows a mask;
        /// SetDetailMask is the animated path that can. If anything throws, the masks are collapsed
        /// again so none is left showing.
        /// </summary>
        private void UpdateRigDetailMasks(string key, string label)
        {
            try
            {
                HideDetailMaskImmediate(RigDetailMaskTop);
                HideDetailMaskImmediate(RigDetailMaskBottom);
                HideDetailMaskImmediate(RigDetailMaskLeft);
                HideDetailMaskImmediate(RigDetailMaskRight);
                UpdateRigDetailVisibility(key, label);
            }
            catch
            {
                // HideDetailMaskImmediate swallows its own errors, so these repeated calls in the
                // catch cannot throw a second time.
                HideDetailMaskImmediate(RigDetailMaskTop);
                HideDetailMaskImmediate(RigDetailMaskBottom);
                HideDetailMaskImmediate(RigDetailMaskLeft);
                HideDetailMaskImmediate(RigDetailMaskRight);
            }
        }

        /// <summary>
        /// Hides a mask without any fade. A null mask is ignored.
        /// </summary>
        private void HideDetailMaskImmediate(FrameworkElement mask)
        {
            try
            {
                if (mask == null)
                {
                    return;
                }

                // Passing null removes any running or held opacity animation. Without this, an
                // animation held at its end value (for example a finished fade-in at 1.0) would
                // keep overriding the local Opacity set on the next line.
                mask.BeginAnimation(OpacityProperty, null);
                mask.Opacity = 0d;
                mask.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Best-effort UI cleanup only.
            }
        }

        /// <summary>
        /// Maps a key and label to five flags: four corners plus the centre. The key is tested
        /// first by exact name. After that, the key and label, joined by a space, are searched for
        /// substrings, and the first branch that matches wins, so branch order decides overlaps.
        /// Example: key "GoldTopPowertrain" lowercases to "goldtoppowertrain", matches the first
        /// substring group and shows only the centre.
        /// </summary>
        private void UpdateRigDetailVisibility(string key, string label)
        {
            try
            {
                // Null becomes an empty string and everything is lowercased here, so no later
                // comparison sees null or mixed case.
                string normalizedKey = (key ?? string.Empty).ToLowerInvariant();
                string normalizedLabel = (label ?? string.Empty).ToLowerInvariant();
                // Trim drops the joining space when one part is empty. Example: key "Seat" with a
                // null label gives "seat", which reaches the rear branch below unless the corner
                // helper returns a corner code.
                string joined = (normalizedKey + " " + normalizedLabel).Trim();

                bool showFrontLeft = false;
                bool showFrontRight = false;
                bool showRearLeft = false;
                bool showRearRight = false;
                bool showCenter = false;

                // An empty or whitespace key, or "overview", shows every corner and the centre
                // whatever the label says.
                if (string.IsNullOrWhiteSpace(normalizedKey) || string.Equals(normalizedKey, "overview", StringComparison.OrdinalIgnoreCase))
                {
                    showFrontLeft = showFrontRight = showRearLeft = showRearRight = showCenter = true;
                }
                else if (string.Equals(normalizedKey, "frontleft", StringComparison.OrdinalIgnoreCase))
                {
                    showFrontLeft = true;
                }
                else if (string.Equals(normalizedKey, "frontright", StringComparison.OrdinalIgnoreCase))
                {
                    showFrontRight = true;
                }
                else if (string.Equals(normalizedKey, "rearleft", StringComparison.OrdinalIgnoreCase))
                {
                    showRearLeft = true;
                }
                else if (string.Equals(normalizedKey, "rearright", StringComparison.OrdinalIgnoreCase))
                {
                    showRearRight = true;
                }
                else if (ContainsAny(joined,
                    "goldtoppowertrain", "goldsidewheelbaserail", "powertrain", "wheelbase", "gearbox / handbrake",
                    "steering", "throttle", "clutch", "brakepedaltop", "brakepedalbottom", "handbrake", "shifter"))
                {
                    showCenter = true;
                }
                else if (ContainsAny(joined, "detailregionpowertrain"))
                {
                    showCenter = true;
                }
                else if (ContainsAny(joined, "detailregionpedalplate"))
                {
                    showFrontLeft = showFrontRight = true;
                    showCenter = true;
                }
                else if (ContainsAny(joined, "detailregionfront"))
                {
                    showFrontLeft = showFrontRight = true;
                }
                else if (ContainsAny(joined, "detailregionrear"))
                {
                    showRearLeft = showRearRight = true;
                }
                else if (ContainsAny(joined, "backrestpadleft"))
                {
                    showFrontLeft = showRearLeft = true;
                    showCenter = true;
                }
                else if (ContainsAny(joined, "backrestpadright"))
                {
                    showFrontRight = showRearRight = true;
                    showCenter = true;
                }
                else if (ContainsAny(joined, "seatpadleft"))
                {
                    showFrontLeft = showRearLeft = true;
                }
                else if (ContainsAny(joined, "seatpadright"))
                {
                    showFrontRight = showRearRight = true;
                }
                else if (ContainsAny(joined, "detailregionleft"))
                {
                    showFrontLeft = showRearLeft = true;
                }
                else if (ContainsAny(joined, "detailregionright"))
                {
                    showFrontRight = showRearRight = true;
                }
                else
                {
                    // Reached when no named region matched. The result of NormalizeD6WheelCorner
                    // is compared with the four corner codes; any other return value falls through
                    // to the looser word checks below.
                    string wheelCorner = NormalizeD6WheelCorner(joined);
                    if (wheelCorner == "FL")
                    {
                        showFrontLeft = true;
                    }
                    else if (wheelCorner == "FR")
                    {
                        showFrontRight = true;
                    }
                    else if (wheelCorner == "RL")
                    {
                        showRearLeft = true;
                    }
                    else if (wheelCorner == "RR")
                    {
                        showRearRight = true;
                    }
                    else if (ContainsAny(joined, "front"))
                    {
                        showFrontLeft = showFrontRight = true;
                    }
                    else if (ContainsAny(joined, "rear", "backrest", "underseat", "seat"))
                    {
                        showRearLeft = showRearRight = true;
                    }
                    else if (ContainsAny(joined, "left"))
                    {
                        showFrontLeft = showRearLeft = true;
                    }
                    else if (ContainsAny(joined, "right"))
                    {
                        showFrontRight = showRearRight = true;
                    }
                    else
                    {
                        showFrontLeft = showFrontRight = showRearLeft = showRearRight = showCenter = true;
                    }
                }

                // All five setters run every time, so any flag left false actively collapses its
                // elements rather than keeping an earlier visibility.
                SetD6CornerVisible("FL", showFrontLeft);
                SetD6CornerVisible("FR", showFrontRight);
                SetD6CornerVisible("RL", showRearLeft);
                SetD6CornerVisible("RR", showRearRight);
                SetD6CenterVisible(showCenter);
            }
            catch
            {
                // Best-effort visibility only.
            }
        }

        /// <summary>
        /// Applies one visibility to a fixed group of tyre, brake, suspension and detail-dot
        /// elements for the corner codes "FL", "FR", "RL" and "RR"; any other code changes nothing.
        /// The two wheel-hint elements of each corner are only ever collapsed here. Hiding a corner
        /// hides its hints, while showing a corner leaves their current visibility untouched.
        /// </summary>
        private void SetD6CornerVisible(string corner, bool show)
        {
            Visibility visibility = show ? Visibility.Visible : Visibility.Collapsed;

            try
            {
                if (corner == "FL")
                {
                    SetDetailElementVisibility(visibility,
                        RigD6TyreOutlineFL, RigD6TyreFillFL, RigD6BrakeBlockFL,
                        RigD6SuspGuideGoldFL, RigD6SuspGuideBlackFL, RigD6SuspVibrationFL, RigD6SuspImpactFL,
                        RigDetailDotFrontLeftRoadFeel, RigDetailDotFrontLeftBrakeFeel,
                        RigDetailDotFrontLeftTyreScrub, RigDetailDotFrontLeftSuspImpact,
                        RigDetailDotFrontLeftSuspVibe);
                    if (!show)
                    {
                        SetDetailElementVisibility(Visibility.Collapsed, RigD6WheelHintRoadFeelFL, RigD6WheelHintTyreScrubFL);
                    }
                }
                else if (corner == "FR")
                {
                    SetDetailElementVisibility(visibility,
                        RigD6TyreOutlineFR, RigD6TyreFillFR, RigD6BrakeBlockFR,
                        RigD6SuspGuideGoldFR, RigD6SuspGuideBlackFR, RigD6SuspVibrationFR, RigD6SuspImpactFR,
                        RigDetailDotFrontRightRoadFeel, RigDetailDotFrontRightBrakeFeel,
                        RigDetailDotFrontRightTyreScrub, RigDetailDotFrontRightSuspImpact,
                        RigDetailDotFrontRightSuspVibe);
                    if (!show)
                    {
                        SetDetailElementVisibility(Visibility.Collapsed, RigD6WheelHintRoadFeelFR, RigD6WheelHintTyreScrubFR);
                    }
                }
                else if (corner == "RL")
                {
                    SetDetailElementVisibility(visibility,
                        RigD6TyreOutlineRL, RigD6TyreFillRL, RigD6BrakeBlockRL,
                        RigD6SuspGuideGoldRL, RigD6SuspGuideBlackRL, RigD6SuspVibrationRL, RigD6SuspImpactRL,
                        RigDetailDotRearLeftRoadFeel, RigDetailDotRearLeftBrakeFeel,
                        RigDetailDotRearLeftTyreScrub, RigDetailDotRearLeftSuspImpact,
                        RigDetailDotRearLeftSuspVibe);
                    if (!show)
                    {
                        SetDetailElementVisibility(Visibility.Collapsed, RigD6WheelHintRoadFeelRL, RigD6WheelHintTyreScrubRL);
                    }
                }
                else if (corner == "RR")
                {
                    SetDetailElementVisibility(visibility,
                        RigD6TyreOutlineRR, RigD6TyreFillRR, RigD6BrakeBlockRR,
                        RigD6SuspGuideGoldRR, RigD6SuspGuideBlackRR, RigD6SuspVibrationRR, RigD6SuspImpactRR,
                        RigDetailDotRearRightRoadFeel, RigDetailDotRearRightBrakeFeel,
                        RigDetailDotRearRightTyreScrub, RigDetailDotRearRightSuspImpact,
                        RigDetailDotRearRightSuspVibe);
                    if (!show)
                    {
                        SetDetailElementVisibility(Visibility.Collapsed, RigD6WheelHintRoadFeelRR, RigD6WheelHintTyreScrubRR);
                    }
                }
            }
            catch
            {
                // Best-effort visibility only.
            }
        }

        /// <summary>
        /// Shows or collapses the centre as one unit: steering group, all pedal fills, shifter,
        /// handbrake and their detail dots. There is no per-pedal toggle, so a centre-only match
        /// such as "throttle" still shows every pedal.
        /// </summary>
        private void SetD6CenterVisible(bool show)
        {
            Visibility visibility = show ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                SetDetailElementVisibility(visibility,
                    RigD6SteeringWheelGroup, RigD6ClutchPedalFill, RigD6BrakePedalFill,
                    RigD6BrakeAbsPedalFill, RigD6ThrottlePedalFill, RigD6ShifterAssembly,
                    RigD6HandbrakeAssembly, RigDetailDotSteeringHub, RigDetailDotClutch,
                    RigDetailDotBrake, RigDetailDotBrakeAbs, RigDetailDotThrottle,
                    RigDetailDotShifter, RigDetailDotHandbrake);
            }
            catch
            {
                // Best-effort visibility only.
            }
        }

        /// <summary>
        /// Shared helper behind every visibility change above. A null array returns at once and
        /// null entries are skipped, so one absent element does not stop the rest of the list from
        /// being updated.
        /// </summary>
        private void SetDetailElementVisibility(Visibility visibility, params FrameworkElement[] elements)
        {
            try
            {
                if (elements == null)
                {
                    return;
                }

                for (int i = 0; i < elements.Length; i++)
                {
                    FrameworkElement element = elements[i];
                    if (element != null)
                    {
                        element.Visibility = visibility;
                    }
                }
            }
            catch
            {
                // Best-effort visibility only.
            }
        }

        /// <summary>
        /// Case-insensitive substring test that returns true on the first needle found anywhere in
        /// the text. Null or empty text gives false. Empty needles are skipped because IndexOf with
        /// an empty string returns 0 and would otherwise match every text.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrEmpty(text) || needles == null)
            {
                return false;
            }

            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                if (!string.IsNullOrEmpty(needle) && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fades a mask over 150 ms with a cubic ease-out. The fade starts from the current
        /// opacity, so a fade interrupted halfway continues from where it stopped instead of
        /// jumping. A null mask is ignored.
        /// </summary>
        private void SetDetailMask(FrameworkElement mask, bool show)
        {
            try
            {
                if (mask == null)
                {
                    return;
                }

                // The mask is made visible even when hiding, so the fade-out is actually drawn. It
                // is collapsed only when that fade completes.
                mask.Visibility = Visibility.Visible;
                double from = mask.Opacity;
                double to = show ? 1.0 : 0.0;
                var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                // Only fade-outs get a Completed handler. It collapses the mask and sets the local
                // opacity to 0, matching the value the fade ended on.
                if (!show)
                {
                    anim.Completed += (s, args) =>
                    {
                        try
                        {
                            if (mask != null)
                            {
                                mask.Visibility = Visibility.Collapsed;
                                mask.Opacity = 0.0;
                            }
                        }
                        catch
                        {
                            // Best-effort UI cleanup only.
                        }
                    };
                }

                // BeginAnimation replaces whatever opacity animation is already running on this
                // mask, so a new call takes over from the previous fade.
                mask.BeginAnimation(OpacityProperty, anim);
            }
            catch
            {
                // If building or starting the animation fails, the end state is applied directly
                // with no fade.
                if (mask != null)
                {
                    mask.Opacity = show ? 1.0 : 0.0;
                    mask.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Keeps a single highlighted zone button in _selectedRigZoneButton. The previous button's
        /// Background, BorderBrush and BorderThickness are cleared rather than reassigned, so it
        /// falls back to what its style or template provides. The new button then gets new local
        /// brushes and a border of thickness 2. Passing null only removes the current highlight;
        /// passing the already selected button clears and then reapplies the same look.
        /// </summary>
        private void SelectRigButton(Button button)
        {
            try
            {
                if (_selectedRigZoneButton != null)
                {
                    _selectedRigZoneButton.ClearValue(Control.BackgroundProperty);
                    _selectedRigZoneButton.ClearValue(Control.BorderBrushProperty);
                    _selectedRigZoneButton.ClearValue(Control.BorderThicknessProperty);
                }

                _selectedRigZoneButton = button;

                if (_selectedRigZoneButton != null)
                {
                    _selectedRigZoneButton.Background = new SolidColorBrush(Color.FromArgb(0x77, 0x6E, 0x60, 0x3F));
                    _selectedRigZoneButton.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0xD4, 0xB0, 0x5C));
                    _selectedRigZoneButton.BorderThickness = new Thickness(2);
                }
            }
            catch
            {
                // Best-effort UI highlight only.
            }
        }

        /// <summary>
        /// Fills the selection description through a three-step cascade. A match on the stored
        /// label wins first, then TryUpdateGoldRigSelection, and only if both return false is the
        /// key matched exactly, case-sensitively, in the switch. A null key that reaches the switch
        /// takes the default case.
        /// </summary>
        private void UpdateRigSelection(string key)
        {
            // The label comes from the _selectedRigZoneLabel field, not from a parameter, so the
            // field's current value at call time decides this first step.
            if (TryUpdateSurfaceLabelSelection(key, _selectedRigZoneLabel))
            {
                return;
            }

            if (TryUpdateGoldRigSelection(key))
            {
                return;
            }

            switch (key)
            {
                case "OutputFrontLeft":
                    SetRigSelection(
                        "Front-left output zone",
                        "Physical front-left shaker/pad zone. Today this is mainly a routing/checkpoint surface; later it can become the safe test-pulse target for the Setup Assistant.",
                        "Suspension Vibration FL, Suspension Impact FL, Tyre Scrub front/FL, Brake Feel front, ABS / Lock front, Road Feel front, Chassis Load front/left when available",
                        "Useful final outputs: EVLEREN.Suspension.VibrationFL, EVLEREN.Suspension.ImpactFL, EVLEREN.Tyres.FL.Intensity, EVLEREN.Tyres.Front.Intensity, EVLEREN.ChassisLoad.FrontIntensity.");
                    break;
                case "OutputFrontRight":
                    SetRigSelection(
                        "Front-right output zone",
                        "Physical front-right shaker/pad zone. Mirrors the front-left concept for front/right routing and future test pulses.",
                        "Suspension Vibration FR, Suspension Impact FR, Tyre Scrub front/FR, Brake Feel front, ABS / Lock front, Road Feel front, Chassis Load front/right when available",
                        "Useful final outputs: EVLEREN.Suspension.VibrationFR, EVLEREN.Suspension.ImpactFR, EVLEREN.Tyres.FR.Intensity, EVLEREN.Tyres.Front.Intensity, EVLEREN.ChassisLoad.FrontIntensity.");
                    break;
                case "OutputRearLeft":
                    SetRigSelection(
                        "Rear-left output zone",
                        "Physical rear-left/seat-left shaker zone. Useful for rear traction, rear suspension, rear chassis load, and powertrain-adjacent cues.",
                        "Suspension Vibration RL, Suspension Impact RL, Tyre Scrub rear/RL, Engine & Tyres, TC, Drivetrain, Gearshift, Chassis Load rear/left when available",
                        "Useful final outputs: EVLEREN.Suspension.VibrationRL, EVLEREN.Suspension.ImpactRL, EVLEREN.Tyres.RL.Intensity, EVLEREN.Tyres.Rear.Intensity, EVLEREN.ChassisLoad.RearIntensity.");
                    break;
                case "OutputRearRight":
                    SetRigSelection(
                        "Rear-right output zone",
                        "Physical rear-right/seat-right shaker zone. Mirrors the rear-left concept for rear/right routing and later setup checks.",
                        "Suspension Vibration RR, Suspension Impact RR, Tyre Scrub rear/RR, Engine & Tyres, TC, Drivetrain, Gearshift, Chassis Load rear/right when available",
                        "Useful final outputs: EVLEREN.Suspension.VibrationRR, EVLEREN.Suspension.ImpactRR, EVLEREN.Tyres.RR.Intensity, EVLEREN.Tyres.Rear.Intensity, EVLEREN.ChassisLoad.RearIntensity.");
                    break;
                case "DetailRegionFront":
                    SetRigSelection(
                        "Front detail view",
                        "Front half of the rig detail view: front tyres, brakes, suspension, pedals, and steering-side controls.",
                        "Road Feel front, Tyre Scrub front, Brake Feel, ABS / Lock, Suspension Vibration front, Suspension Impacts front",
                        "This is UI navigation only; D7 will bind visible controls back to existing user-facing settings.");
                    break;
                case "DetailRegionRear":
                    SetRigSelection(
                        "Rear detail view",
                        "Rear half of the rig detail view: rear tyres, rear suspension, rear chassis and powertrain-adjacent output zones.",
                        "Tyre Scrub rear, Road Feel rear, Suspension Vibration rear, Suspension Impacts rear, Engine & Tyres, Drivetrain, Gearbox Shifts",
                        "This is UI navigation only; D7 will bind visible controls back to existing user-facing settings.");
                    break;
                case "DetailRegionLeft":
                    SetRigSelection(
                        "Left detail view",
                        "Left-side rig detail view: left tyre/brake/suspension controls and left output context.",
                        "Left-side tyre, brake, suspension and chassis/output controls",
                        "This is UI navigation only; D7 will bind visible controls back to existing user-facing settings.");
                    break;
                case "DetailRegionRight":
                    SetRigSelection(
                        "Right detail view",
                        "Right-side rig detail view: right tyre/brake/suspension controls and right output context.",
                        "Right-side tyre, brake, suspension and chassis/output controls",
                        "This is UI navigation only; D7 will bind visible controls back to existing user-facing settings.");
                    break;
                case "TyresFront":
                    SetRigSelection(
                        "Front tyres",
                        "Front tyre/contact-patch sensation area. This is where braking limit, front scrub, road texture, and front grip cues should feel anchored.",
                        "Tyre Scrub, Brake Feel, ABS / Lock, Road Feel, Suspension Vibration front, Suspension Impact front",
                        "Player-facing outputs should stay at final cue level: front tyre intensity, brake/ABS front cues, road/suspension front outputs. Raw wheel speed/load stays diagnostic-only.");
                    break;
                case "TyresRear":
                    SetRigSelection(
                        "Rear tyres",
                        "Rear tyre/contact-patch sensation area. This is where corner-exit tension, rear scrub, traction intervention, and rear load should become readable.",
                        "Engine & Tyres, Tyre Scrub, Traction Control, Road Feel, Suspension Vibration rear, Suspension Impact rear, Chassis Load rear",
                        "Use final rear tyre and rear chassis outputs for routing. Keep slip candidates, TC proxies, and source confidence hidden in diagnostics/dev traces.");
                    break;
                case "Pedals":
                    SetRigSelection(
                        "Pedals / pedal plate",
                        "Pedal-zone concept for brake texture today and future per-pedal setup. This is also the natural entry point for brake-only, throttle-only, clutch-only, or pedal-plate haptics in the Setup Assistant.",
                        "Brake Feel, ABS / Lock, Chassis Load front under braking, future throttle/clutch pedal cues",
                        "Current safe public routing should use final BrakeFeel/ABS outputs plus ChassisLoad.FrontIntensity where desired. Per-pedal raw input values should not be public normal properties.");
                    break;
                case "Seat":
                    SetRigSelection(
                        "Seat / rear chassis",
                        "Seat, backrest, under-seat, or rear-centre physical zone. Good for whole-car presence, powertrain, rear traction, chassis load, and suspension events.",
                        "Engine, Drivetrain, Gearshift, Engine & Tyres, TC, Chassis Load rear, Suspension rear",
                        "Useful final outputs: Drivetrain, Gearshift, Engine, ChassisLoad.RearIntensity, Suspension rear/corner outputs, rear tyre final outputs.");
                    break;
                case "Chassis":
                    SetRigSelection(
                        "Chassis Load",
                        "Sustained weight-transfer tension: the taut-string layer. It should feel like the chassis tightening under braking, acceleration, cornering, and compression, not like a separate impact effect.",
                        "Chassis Load, with supporting context from suspension, tyres, braking, and acceleration",
                        "Final outputs: EVLEREN.ChassisLoad.Intensity, FrontIntensity, RearIntensity, LeftIntensity, RightIntensity, Tension, FrequencyHz. Debug load/proof/confidence values remain diagnostic-only.");
                    break;
                // "Powertrain" and "Engine" share one description.
                case "Powertrain":
                case "Engine":
                    SetRigSelection(
                        "Engine / powertrain",
                        "Powertrain sensation area for engine presence, final-band/limiter cues, shifts, and throttle-linked drivetrain behaviour.",
                        "Engine, Drivetrain, Gearshift, Engine & Tyres, clutch/shift transients",
                        "Expose final output lanes only. RPM phase, clutch normalizer, limiter proof, and source confidence remain internal/dev trace concepts.");
                    break;
                case "SuspensionFront":
                    SetRigSelection(
                        "Front suspension",
                        "Front suspension movement and impact region. Vibration should carry ongoing motion/oscillation; Impact should remain distinct edge-led punches.",
                        "Suspension Vibration front/FL/FR, Suspension Impact front/FL/FR, Chassis Load front support",
                        "Useful final outputs: EVLEREN.Suspension.VibrationFront, ImpactFront, VibrationFL/FR, ImpactFL/FR. Raw travel/damper values stay diagnostic-only.");
                    break;
                case "SuspensionRear":
                    SetRigSelection(
                        "Rear suspension",
                        "Rear suspension movement and impact region. Useful for rear chassis behaviour, rear impacts, undulations, and off-road texture.",
                        "Suspension Vibration rear/RL/RR, Suspension Impact rear/RL/RR, Chassis Load rear support",
                        "Useful final outputs: EVLEREN.Suspension.VibrationRear, ImpactRear, VibrationRL/RR, ImpactRL/RR. Raw suspension candidates remain hidden.");
                    break;
                case "Brakes":
                    SetRigSelection(
                        "Brakes",
                        "Brake bite and limit region. Brake Feel should communicate braking texture; ABS / Lock should cut through only when braking distress is proven.",
                        "Brake Feel, ABS / Lock, Chassis Load front under braking, Tyre Scrub front near limit",
                        "Use final BrakeFeel and ABS/Lock outputs. Direct brake input and ABS-active candidates stay internal because they can be misleading across titles.");
                    break;
                // Any key not listed, including an empty one, gets generic placeholder text.
                default:
                    SetRigSelection(
                        "Rig zone",
                        "Selected rig component. Future passes can bind this to settings, live values, and safe channel test pulses.",
                        "Related final EVLEREN effects will appear here.",
                        "Only final, user-routable effect properties should be surfaced here.");
                    break;
            }
        }

        /// <summary>
        /// Describes a selection from its visible label. It returns true once it has called
        /// SetRigSelection, and false when the label is blank or matches none of the known forms,
        /// which lets the caller move on to its other lookups. Matching uses the trimmed,
        /// lowercased label, mostly by exact equality. The key only decides whether a bare "front"
        /// or "rear" counts.
        /// </summary>
        private bool TryUpdateSurfaceLabelSelection(string key, string label)
        {
            label = (label ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            string normalized = label.ToLowerInvariant();
            // A key containing "Gold" or "Output", in any case, marks an output surface. Only then
            // do the plain labels "front" and "rear" match the branches below.
            bool isOutputSurface = (key ?? string.Empty).IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  (key ?? string.Empty).IndexOf("Output", StringComparison.OrdinalIgnoreCase) >= 0;

            // The two pair labels are tested before the single-side forms and match anywhere
            // inside a longer label.
            if (normalized.Contains("front left / front right"))
            {
                SetRigSelection(
                    "Front output pair",
                    "Selected region maps to the front-left/front-right output pair. This is the front-rig mix: tyre contact, brake texture, front suspension, road feel and front Chassis Load.",
                    "Brake Feel, ABS/Lock, Tyre Scrub front, Suspension Vibration front, Suspension Impacts front, Road Feel front, Chassis Load front",
                    "Standard profile lanes: Brake Feel FL/FR, ABS/Lock FL/FR, Tyre Scrub FL/FR using FrontIntensity, Suspension front, Road Feel - Front, ChassisLoad.FrontIntensity.");
                return true;
            }

            if (normalized.Contains("rear left / rear right"))
            {
                SetRigSelection(
                    "Rear output pair",
                    "Selected region maps to the rear-left/rear-right output pair. This is the rear-rig mix: rear tyre effort, rear suspension, drivetrain/gearbox energy and rear Chassis Load.",
                    "Engine & Tyres rear, Tyre Scrub rear, TC rear, Suspension Vibration rear, Suspension Impacts rear, Drivetrain, Gearbox - Shifts, Chassis Load rear",
                    "Standard profile lanes: Engine & Tyres rear, TC rear, Tyre Scrub rear, Suspension rear, Drivetrain rear, Gearbox BackKick, ChassisLoad.RearIntensity.");
                return true;
            }

            // Matches exact "front left" or "front right", or a hyphenated form anywhere in the
            // label. Example: "Front-Left pad" lowercases to "front-left pad" and matches through
            // Contains.
            if (normalized == "front left" || normalized == "front right" ||
                normalized.Contains("front-left") || normalized.Contains("front-right") || (isOutputSurface && normalized == "front"))
            {
                // The side word comes from the label, with "right" tested before "left".
                // "front-right" gives the heading "Front-right output", "front left" gives
                // "Front-left output", and a bare "front" on an output surface gives "Front
                // output".
                string side = normalized.Contains("right") ? "right" : normalized.Contains("left") ? "left" : "pair";
                SetRigSelection(
                    side == "pair" ? "Front output" : "Front-" + side + " output",
                    "Front shaker/pad region. Use this when the physical channel should carry front tyre, brake, road, suspension and front chassis-load cues.",
                    "Brake Feel, ABS/Lock, Tyre Scrub front, Suspension Vibration front, Suspension Impacts front, Road Feel front, Chassis Load front",
                    "Final outputs: EVLEREN.BrakeFeel.FrontIntensity, EVLEREN.BrakeLock.FrontIntensity, EVLEREN.TyreScrub.FrontIntensity, EVLEREN.Suspension.VibrationFront, EVLEREN.Suspension.ImpactFront, EVLEREN.RoadFeel.FrontIntensity, EVLEREN.ChassisLoad.FrontIntensity.");
                return true;
            }

            if (normalized == "rear left" || normalized == "rear right" ||
                normalized.Contains("rear-left") || normalized.Contains("rear-right") || (isOutputSurface && normalized == "rear"))
            {
                string side = normalized.Contains("right") ? "right" : normalized.Contains("left") ? "left" : "pair";
                SetRigSelection(
                    side == "pair" ? "Rear output" : "Rear-" + side + " output",
                    "Rear shaker/pad region. Use this when the physical channel should carry rear tyre, powertrain, rear suspension and rear chassis-load cues.",
                    "Engine & Tyres rear, Tyre Scrub rear, TC rear, Suspension Vibration rear, Suspension Impacts rear, Drivetrain, Gearbox - Shifts, Chassis Load rear",
                    "Final outputs: EVLEREN.EngineTyres.RearIntensity, EVLEREN.TyreScrub.RearIntensity, EVLEREN.TC.RearActivity, EVLEREN.Suspension.VibrationRear, EVLEREN.Suspension.ImpactRear, EVLEREN.Drivetrain.RearIntensity, EVLEREN.GearShift.BackKick, EVLEREN.ChassisLoad.RearIntensity.");
                return true;
            }

            if (normalized == "left" || normalized == "right" || normalized == "sides")
            {
                // The heading uses the trimmed label as typed, not the lowercased copy, so "Left"
                // yields "Left output" while "left" yields "left output".
                SetRigSelection(
                    label + " output",
                    "Side/lateral output concept. It is mostly a future left/right physical mapping target; for now it helps keep Chassis Load and 4-corner thinking visually clean without exposing internals.",
                    "Chassis Load left/right, 4-corner suspension, future lateral traction-loss cues",
                    "Final outputs only: EVLEREN.ChassisLoad.LeftIntensity/RightIntensity and 4-corner Suspension/Tyre final lanes when the physical profile supports them.");
                return true;
            }

            // The remaining labels need an exact match after trimming and lowercasing, so longer
            // labels such as "Backrest pad" or "brake pedal" fall through to the false return.
            if (normalized == "backrest")
            {
                SetRigSelection(
                    "Backrest output",
                    "Backrest puck/pad region. Best suited to whole-car presence, rear chassis energy, shift thumps and future haptic pad setup.",
                    "Engine, Drivetrain, Gearbox - Shifts, Chassis Load rear/global, rear suspension support",
                    "Standard profile reference: Engine, Drivetrain rear, Gearbox BackKick/FwdKick depending mapping, ChassisLoad.RearIntensity or Intensity, Suspension rear where intentionally routed.");
                return true;
            }

            if (normalized == "pedals")
            {
                SetRigSelection(
                    "Pedals",
                    "Pedal-zone region for brake texture today and throttle/brake/clutch-specific setup later. This should explain what a pedal-mounted shaker/puck would feel like, not expose raw pedal inputs.",
                    "Brake Feel, ABS/Lock, Chassis Load front under braking, future throttle/clutch pedal cues",
                    "Standard profile reference: BrakeFeel.FrontIntensity, BrakeLock.FrontIntensity and ChassisLoad.FrontIntensity where the physical pedal plate supports it.");
                return true;
            }

            if (normalized == "throttle")
            {
                SetRigSelection(
                    "Throttle pedal",
                    "Throttle-side pedal concept. It should help users understand power application, Engine & Tyres tension and future throttle-specific haptic workflows.",
                    "Engine & Tyres, Engine, Drivetrain, Chassis Load rear under acceleration, future throttle-pedal cue",
                    "Use final effect outputs only: EngineTyres front/rear as routed, Engine/Drivetrain final lanes, ChassisLoad.RearIntensity where appropriate.");
                return true;
            }

            if (normalized == "brake")
            {
                SetRigSelection(
                    "Brake pedal",
                    "Brake-side pedal concept. This is where brake bite, ABS/lock pulses and front load-transfer cues should be explained for pedal-mounted haptics.",
                    "Brake Feel, ABS/Lock, Chassis Load front, Tyre Scrub front near the limit",
                    "Standard profile reference: BrakeFeel.FrontIntensity, BrakeLock.FrontIntensity, ChassisLoad.FrontIntensity and front tyre/suspension outputs if intentionally mapped.");
                return true;
            }

            if (normalized == "clutch")
            {
                SetRigSelection(
                    "Clutch pedal",
                    "Clutch-side pedal concept. Useful for clutch engagement, freewheel transitions and shift-related powertrain events.",
                    "Clutch Engagement, Gearbox - Shifts, Drivetrain transition cues",
                    "Standard profile reference: EVLEREN.Drivetrain.ClutchFreeIntensity, GearShift.FwdKick/BackKick and Drivetrain final lanes.");
                return true;
            }

            if (normalized == "gearbox / handbrake")
            {
                SetRigSelection(
                    "Gearbox / handbrake",
                    "Gearbox or handbrake-adjacent region. Best used to explain shift thump, drivetrain final-band cues, clutch/freewheel transitions and future handbrake/rear-traction workflows.",
                    "Gearbox - Shifts, Drivetrain, Clutch Engagement, rear tyre/traction cues where intentionally mapped",
                    "Standard profile reference: GearShift.FwdKick/BackKick, Drivetrain.FrontIntensity/RearIntensity and Drivetrain.ClutchFreeIntensity.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a key into readable text. It removes "GoldTop" and "GoldSide" wherever they occur,
        /// splits camel case, then rewrites "Pad". Example: "GoldSideWheelbaseRail" becomes
        /// "WheelbaseRail" and then "Wheelbase Rail". A null key, a result that is blank, or any
        /// exception returns the fallback.
        /// </summary>
        private string BuildRigPadLabel(string key, string fallback)
        {
            try
            {
                string text = key ?? string.Empty;
                text = text.Replace("GoldTop", string.Empty).Replace("GoldSide", string.Empty);
                // Only a lowercase letter followed by an uppercase letter gets a space, so runs of
                // capitals or digits stay joined.
                text = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
                text = text.Replace("Pad", " pad").Trim();
                return string.IsNullOrWhiteSpace(text) ? fallback : text;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
