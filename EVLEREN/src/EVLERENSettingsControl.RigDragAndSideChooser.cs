/*
 * Drives the rig diorama's drag previews and its left/right side chooser. CalculateD6DragPreview
 * turns raw drag offsets into a clamped 0–1 value plus handle or steering offsets, chosen per
 * effect kind, and the Apply and Snap methods move steering, lever and button transforms and then
 * ease them back to rest. Hovering a supported hit button places a two-button L/R chooser over it
 * and stores the left and right choice keys in shared fields. RigOverviewSideChoice_Click later
 * maps the chosen key to a detail key and runs the selection, inspector, mask and overlay updates
 * in order. The hover, move and right-press handlers first give way to the shared visible overview
 * when it owns the surface, and a short timer hides the chooser after the pointer leaves a hit
 * button.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using GameReaderCommon;
using EVLEREN.UI;
using EVLEREN.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// True only while RigOverviewSideChoice_Click runs its update sequence; its finally block
        /// clears it even when a step throws.
        /// </summary>
        private bool _rigChooserClickInProgress;
        /// <summary>
        /// Set when a right press over a setup zone has shown its hint and been marked handled,
        /// recording that this press was consumed.
        /// </summary>
        private bool _rigRightClickHandledUntilRelease;
        /// <summary>
        /// Together with _rigPluginHoverSuppressedZoneId, holds the one-press hover suppression;
        /// RigHitButton_MouseLeave clears it only when the pointer leaves the same zone.
        /// </summary>
        private bool _rigPluginHoverSuppressionActive;
        /// <summary>
        /// Timer behind the pedal press loop; StopD6PedalPressLoop stops it, detaches
        /// RigD7PedalPressTimer_Tick and nulls it so that no further ticks arrive.
        /// </summary>
        private DispatcherTimer _rigD7PedalPressTimer;
        /// <summary>
        /// Pedal currently being pressed, with its resting Top and Height below;
        /// StopD6PedalPressLoop resets all four tracking fields together, and only when the stopped
        /// pedal is this one.
        /// </summary>
        private Border _rigD7PedalPressTarget;
        private double _rigD7PedalPressFullTop;
        private double _rigD7PedalPressFullHeight;
        /// <summary>
        /// Current step of the press loop; it returns to 0 whenever the tracked pedal is stopped.
        /// </summary>
        private int _rigD7PedalPressPhase;
        /// <summary>
        /// Panel that holds the two choice buttons; it is sized to both buttons plus the gap and
        /// positioned on the Canvas next to the source shape.
        /// </summary>
        private FrameworkElement RigOverviewSideChooser { get; }

        /// <summary>
        /// Left choice button, placed at 0,0 inside the chooser and labelled "L".
        /// </summary>
        private Button RigOverviewChoiceLeft { get; }

        /// <summary>
        /// Right choice button, placed at sourceW + gap inside the chooser and labelled "R"; any
        /// click sender that is not the left button is treated as this side.
        /// </summary>
        private Button RigOverviewChoiceRight { get; }

        /// <summary>
        /// Ends the press loop and restores a pedal to its resting geometry. The timer is stopped
        /// whatever pedal is passed, but the tracked fields reset only for a null pedal or the
        /// tracked one, so stopping some other pedal leaves the tracked press state as it was.
        /// </summary>
        private void StopD6PedalPressLoop(Border pedal, double fullTop, double fullHeight)
        {
            try
            {
                if (_rigD7PedalPressTimer != null)
                {
                    _rigD7PedalPressTimer.Stop();
                    _rigD7PedalPressTimer.Tick -= RigD7PedalPressTimer_Tick;
                    _rigD7PedalPressTimer = null;
                }

                if (pedal != null)
                {
                    // Passing null removes the running Height and Top animations, so the local
                    // values set just below become visible again.
                    pedal.BeginAnimation(FrameworkElement.HeightProperty, null);
                    pedal.BeginAnimation(Canvas.TopProperty, null);
                    pedal.Clip = null;
                    // A non-positive saved height means none was recorded, so the pedal keeps its
                    // current Height instead of collapsing to zero.
                    if (fullHeight > 0)
                        pedal.Height = fullHeight;
                    Canvas.SetTop(pedal, fullTop);
                }
            }
            catch
            {
            }
            finally
            {
                if (pedal == null || _rigD7PedalPressTarget == pedal)
                {
                    _rigD7PedalPressTarget = null;
                    _rigD7PedalPressFullTop = 0;
                    _rigD7PedalPressFullHeight = 0;
                    _rigD7PedalPressPhase = 0;
                }
            }
        }

        /// <summary>
        /// Restores the pedal that the tag resolves to, using its resting geometry. When the tag
        /// does not resolve, it falls back to the pedal and geometry remembered in the tracking
        /// fields, so a press can still be released after its tag stops matching.
        /// </summary>
        private void SnapD6PedalPressBack(string tag)
        {
            try
            {
                Border pedal;
                double fullTop;
                double fullHeight;
                if (!TryGetD6PedalPressTarget(tag, out pedal, out fullTop, out fullHeight))
                {
                    StopD6PedalPressLoop(_rigD7PedalPressTarget, _rigD7PedalPressFullTop, _rigD7PedalPressFullHeight);
                    return;
                }

                StopD6PedalPressLoop(pedal, fullTop, fullHeight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linearly interpolates each RGB channel between the two fixed colours, with value clamped
        /// to 0–1. For example, at 0.5 the red channel is 4 + (110 − 4) × 0.5 = 57; the byte cast
        /// truncates any fraction.
        /// </summary>
        private static System.Windows.Media.Color LerpD6Color(double value)
        {
            value = Clamp01(value);

            Color dark = Color.FromRgb(0x04, 0x04, 0x04);
            Color fourth = Color.FromRgb(0x6e, 0x60, 0x3f);

            return Color.FromRgb(
                (byte)(dark.R + ((fourth.R - dark.R) * value)),
                (byte)(dark.G + ((fourth.G - dark.G) * value)),
                (byte)(dark.B + ((fourth.B - dark.B) * value)));
        }

        /// <summary>
        /// Values below 0 or above 1 are pinned to the bounds; NaN fails both tests and is returned
        /// unchanged.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
        /// <summary>
        /// Returns the button's TranslateTransform and creates one when missing. Any other
        /// RenderTransform already on the button is replaced, so the drag offset always has a plain
        /// translation to write to.
        /// </summary>
        private static TranslateTransform EnsureD6DragTransform(Button button)
        {
            if (button == null) return null;
            TranslateTransform tx = button.RenderTransform as TranslateTransform;
            if (tx == null)
            {
                tx = new TranslateTransform();
                button.RenderTransform = tx;
            }
            return tx;
        }

        /// <summary>
        /// Cancels any running X/Y animation before zeroing; otherwise a held animated value would
        /// hide the zeroed local value.
        /// </summary>
        private static void ResetD6ButtonDragTransform(Button button)
        {
            TranslateTransform tx = EnsureD6DragTransform(button);
            if (tx == null) return;
            tx.BeginAnimation(TranslateTransform.XProperty, null);
            tx.BeginAnimation(TranslateTransform.YProperty, null);
            tx.X = 0;
            tx.Y = 0;
        }

        /// <summary>
        /// Eases the drag offset from its current X/Y to 0 over 130 ms. Because FillBehavior.Stop
        /// drops the animated value at the end, each Completed handler writes 0 into the local
        /// value; without that write the button would jump back to its dragged offset.
        /// </summary>
        private static void SnapD6ButtonDragTransformBack(Button button)
        {
            TranslateTransform tx = EnsureD6DragTransform(button);
            if (tx == null) return;

            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation anims = new DoubleAnimation(tx.X, 0, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            DoubleAnimation animy = new DoubleAnimation(tx.Y, 0, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            anims.Completed += (s, e) =>
            {
                try
                {
                    tx.BeginAnimation(TranslateTransform.XProperty, null);
                    tx.X = 0;
                }
                catch
                {
                }
            };
            animy.Completed += (s, e) =>
            {
                try
                {
                    tx.BeginAnimation(TranslateTransform.YProperty, null);
                    tx.Y = 0;
                }
                catch
                {
                }
            };

            tx.BeginAnimation(TranslateTransform.XProperty, anims);
            tx.BeginAnimation(TranslateTransform.YProperty, animy);
        }

        /// <summary>
        /// Maps a raw drag delta to a new 0–1 effect value and a handle offset, with the shape
        /// chosen by the tag's effect key. Steering follows an arc and rotates the wheel, the
        /// suspension keys move along a fixed diagonal, horizontal handles move in X, and all other
        /// handles move in Y. In each case a full-throw drag changes the value by ±0.5 from
        /// startValue before the result is clamped.
        /// </summary>
        private double CalculateD6DragPreview(string tag, double rawDx, double rawDy, double startValue, out double handleX, out double handleY, out double steeringAngle)
        {
            handleX = 0;
            handleY = 0;
            steeringAngle = 0;
            string effectKey = GetD6PrototypeEffectKey(tag);

            if (string.Equals(effectKey, "EngineTyres", StringComparison.OrdinalIgnoreCase))
            {
                // Steering travel is ±56 px and maps to ±28°. The handle then moves on a circle of
                // radius 112: rawDx = 56 gives an angle of 28°, handleX ≈ sin 28° × 112 ≈ 52.6,
                // handleY ≈ (1 − cos 28°) × 112 ≈ 13.1, and the value grows by 56 / 112 = 0.5.
                double steeringPx = Clamp(rawDx, -56, 56);
                double norm = steeringPx / 56.0;
                steeringAngle = norm * 28.0;
                double rad = steeringAngle * Math.PI / 180.0;
                handleX = Math.Sin(rad) * 112.0;
                handleY = (1.0 - Math.Cos(rad)) * 112.0;
                return Clamp01(startValue + (steeringPx / 112.0));
            }

            if (string.Equals(effectKey, "SuspensionImpacts", StringComparison.OrdinalIgnoreCase) || string.Equals(effectKey, "SuspensionVibration", StringComparison.OrdinalIgnoreCase))
            {
                double minX;
                double minY;
                GetD6SuspensionDragVector(tag, out minX, out minY);
                // Projects the drag onto the side-pad direction vector, a dot product with a
                // unit-length (≈0.718, ≈0.696) vector, and clamps the result to ±54 px; dividing
                // by 108 makes the full throw ±0.5.
                double suspPx = Clamp((rawDx * minX) + (rawDy * minY), -54, 54);
                handleX = minX * suspPx;
                handleY = minY * suspPx;
                return Clamp01(startValue + (suspPx / 108.0));
            }

            if (IsD6HorizontalHandle(tag))
            {
                // ±48 px of horizontal travel maps to ±0.5 of value; dragging right raises the
                // value.
                double hx = Clamp(rawDx, -48.0, 48.0);
                handleX = hx;
                return Clamp01(startValue + (hx / 96.0));
            }

            // Screen Y grows downward, so the delta is subtracted: dragging up 48 px from 0.8
            // gives 0.8 + 0.5 = 1.3, which is clamped to 1.
            double vy = Clamp(rawDy, -48.0, 48.0);
            handleY = vy;
            return Clamp01(startValue - (vy / 96.0));
        }

        /// <summary>
        /// Picks the screen direction for a suspension drag. The X component mirrors when "right"
        /// appears anywhere in the lowercased tag, and both components flip for the vibration key,
        /// so all four combinations of side and effect get distinct directions.
        /// </summary>
        private static void GetD6SuspensionDragVector(string tag, out double ux, out double uy)
        {
            string k = (tag ?? string.Empty).ToLowerInvariant();
            bool right = k.Contains("right");
            bool vibration = k.Contains("suspensionvibration");
            // Kept on the side-pad isometric plane so both knobs remain graphic signatures, not telemetry gauges.
            ux = right ? -0.718 : 0.718;
            uy = -0.696;
            if (vibration)
            {
                ux = -ux;
                uy = -uy;
            }
        }

        /// <summary>
        /// Sets the wheel angle directly during a drag. If a snap-back animation is still running,
        /// that animation's value shows until it completes.
        /// </summary>
        private void ApplyD6SteeringDragAngle(double angle)
        {
            try
            {
                if (RigD6SteeringWheelRotate != null)
                    RigD6SteeringWheelRotate.Angle = angle;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Eases the wheel from its current angle to 0 over 150 ms. The Completed handler clears
        /// the animation and stores 0, because FillBehavior.Stop would otherwise reveal the old
        /// dragged angle.
        /// </summary>
        private void SnapD6SteeringDragBack()
        {
            try
            {
                if (RigD6SteeringWheelRotate == null) return;
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                DoubleAnimation back = new DoubleAnimation(RigD6SteeringWheelRotate.Angle, 0, TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                back.Completed += (s, e) =>
                {
                    try
                    {
                        RigD6SteeringWheelRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                        RigD6SteeringWheelRotate.Angle = 0;
                    }
                    catch
                    {
                    }
                };
                RigD6SteeringWheelRotate.BeginAnimation(RotateTransform.AngleProperty, back);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the accessory levers according to the tag: ":shifter" tilts the lever by up to
        /// ±18° from dx and shortens it by up to 16% from |dy|, for example dy = 24 gives ScaleY =
        /// 1 − 0.08 = 0.92, while ":handbrake" only shortens by up to 18% from |dy|. Tags matching
        /// neither leave every lever untouched.
        /// </summary>
        private void ApplyD6AccessoryDrag(string tag, double rawDx, double rawDy)
        {
            try
            {
                string k = (tag ?? string.Empty).ToLowerInvariant();
                if (k.Contains(":shifter"))
                {
                    double sx = Clamp(rawDx, -48, 48);
                    double sy = Clamp(rawDy, -48, 48);
                    double angle = sx / 48.0 * 18.0;
                    double sy2 = 1.0 - Math.Min(0.16, Math.Abs(sy) / 48.0 * 0.16);
                    if (RigD6ShifterLeverRotate != null) RigD6ShifterLeverRotate.Angle = angle;
                    if (RigD6ShifterLeverScale != null) RigD6ShifterLeverScale.ScaleY = sy2;
                }
                else if (k.Contains(":handbrake"))
                {
                    double sy = Clamp(rawDy, -48, 48);
                    double sy2 = 1.0 - Math.Min(0.18, Math.Abs(sy) / 48.0 * 0.18);
                    if (RigD6HandbrakeLeverScale != null) RigD6HandbrakeLeverScale.ScaleY = sy2;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Eases all three lever transforms back to rest (angle 0, scale 1) over 150 ms whatever
        /// accessory was dragged, and finishes each with the same clear-and-store step used for the
        /// steering wheel.
        /// </summary>
        private void SnapD6AccessoryDragBack()
        {
            try
            {
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                if (RigD6ShifterLeverRotate != null)
                {
                    DoubleAnimation back = new DoubleAnimation(RigD6ShifterLeverRotate.Angle, 0, TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.Stop
                    };
                    back.Completed += (s, e) =>
                    {
                        try
                        {
                            RigD6ShifterLeverRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                            RigD6ShifterLeverRotate.Angle = 0;
                        }
                        catch
                        {
                        }
                    };
                    RigD6ShifterLeverRotate.BeginAnimation(RotateTransform.AngleProperty, back);
                }
                if (RigD6ShifterLeverScale != null)
                {
                    DoubleAnimation back = new DoubleAnimation(RigD6ShifterLeverScale.ScaleY, 1, TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.Stop
                    };
                    back.Completed += (s, e) =>
                    {
                        try
                        {
                            RigD6ShifterLeverScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            RigD6ShifterLeverScale.ScaleY = 1;
                        }
                        catch
                        {
                        }
                    };
                    RigD6ShifterLeverScale.BeginAnimation(ScaleTransform.ScaleYProperty, back);
                }
                if (RigD6HandbrakeLeverScale != null)
                {
                    DoubleAnimation back = new DoubleAnimation(RigD6HandbrakeLeverScale.ScaleY, 1, TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.Stop
                    };
                    back.Completed += (s, e) =>
                    {
                        try
                        {
                            RigD6HandbrakeLeverScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            RigD6HandbrakeLeverScale.ScaleY = 1;
                        }
                        catch
                        {
                        }
                    };
                    RigD6HandbrakeLeverScale.BeginAnimation(ScaleTransform.ScaleYProperty, back);
                }
            }
            catch
            {
            }
        }

        private void StartD6DotPulse(Button button)
        {
        }

        /// <summary>
        /// Clears any opacity animation and restores full opacity; a null button is ignored.
        /// </summary>
        private void StopD6DotPulse(Button button)
        {
            try
            {
                if (button == null) return;
                button.BeginAnimation(UIElement.OpacityProperty, null);
                button.Opacity = 1d;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the L/R chooser over the hovered hit button when its key is one of the seat,
        /// pedal-plate, rear-output or side-pad shapes. It stores the two choice keys in the shared
        /// fields read later by the click handler, sizes and styles both buttons like the source,
        /// copies the source's transform, and positions the pair. It returns false for a null
        /// source, a blank key, an unsupported key, a missing chooser or any exception, and the
        /// chooser then stays as it was.
        /// </summary>
        private bool TryShowRigOverviewSideChooser(Button source, string key)
        {
            try
            {
                if (source == null || string.IsNullOrWhiteSpace(key) || RigOverviewSideChooser == null)
                    return false;

                string k = key.ToLowerInvariant();
                // Side-specific ML/MR chooser is breadboarded only for Front/Rear seat side pads.
                // Do not use it to navigate target rows or other four-top shapes back to Front/Rear.
                bool supportsSideChoice = (k == "goldsidepedalplatefront" || k == "goldsideseatbasedot" || k == "goldsiderearoutput" || k.StartsWith("goldsidebackrestpad", StringComparison.OrdinalIgnoreCase) || k.StartsWith("goldsideseatpad", StringComparison.OrdinalIgnoreCase));
                if (!supportsSideChoice)
                    return false;

                // For the front pedal plate the chooser opens to the left, so the source shape
                // sits where the R button is; for every other key the source is the L button.
                bool frontChoice = (k == "goldsidepedalplatefront");
                if (frontChoice)
                {
                    _rigOverviewChoiceLeftKey = "FrontLeft";
                    _rigOverviewChoiceRightKey = "FrontRight";
                }
                else if (k == "goldsiderearoutput")
                {
                    _rigOverviewChoiceLeftKey = "RearLeft";
                    _rigOverviewChoiceRightKey = "RearRight";
                }
                else if (k == "goldsideseatbasedot")
                {
                    _rigOverviewChoiceLeftKey = "SeatBottom.Side.Left";
                    _rigOverviewChoiceRightKey = "SeatBottom.Side.Right";
                }
                else if (k.StartsWith("goldsidebackrestpad", StringComparison.OrdinalIgnoreCase) || k.StartsWith("goldsideseatpad", StringComparison.OrdinalIgnoreCase))
                {
                    _rigOverviewChoiceLeftKey = GetRigPadSideChoiceKey(key, true);
                    _rigOverviewChoiceRightKey = GetRigPadSideChoiceKey(key, false);
                }
                else
                {
                    _rigOverviewChoiceLeftKey = "DetailRegionLeft";
                    _rigOverviewChoiceRightKey = "DetailRegionRight";
                }

                // Unset Canvas coordinates read as NaN and are treated as 0 so that the later
                // arithmetic stays finite.
                double cx = Canvas.GetLeft(source);
                double cy = Canvas.GetTop(source);
                if (double.IsNaN(cx)) cx = 0;
                if (double.IsNaN(cy)) cy = 0;

                // A Width or Height that is not positive, including NaN for auto size, falls back
                // to 34. Shapes that are almost square (sides within 4 px) and at most 34 wide get
                // the circular choice style.
                double sourceW = source.Width > 0 ? source.Width : 34.0;
                double sourceH = source.Height > 0 ? source.Height : 34.0;
                bool circularChoiceButton = Math.Abs(sourceW - sourceH) < 4.0 && sourceW <= 34.0;
                Style resolvedChoiceStyle = TryFindResource(circularChoiceButton ? "RigLrCircleChoiceButton" : "RigLrChoiceButton") as Style;

                if (RigOverviewChoiceLeft != null)
                {
                    RigOverviewChoiceLeft.Width = sourceW;
                    RigOverviewChoiceLeft.Height = sourceH;
                    if (resolvedChoiceStyle != null) RigOverviewChoiceLeft.Style = resolvedChoiceStyle;
                    RigOverviewChoiceLeft.Content = "L";
                    ApplyRigOverviewChoiceSetupTag(RigOverviewChoiceLeft, _rigOverviewChoiceLeftKey);
                }

                if (RigOverviewChoiceRight != null)
                {
                    RigOverviewChoiceRight.Width = sourceW;
                    RigOverviewChoiceRight.Height = sourceH;
                    if (resolvedChoiceStyle != null) RigOverviewChoiceRight.Style = resolvedChoiceStyle;
                    RigOverviewChoiceRight.Content = "R";
                    ApplyRigOverviewChoiceSetupTag(RigOverviewChoiceRight, _rigOverviewChoiceRightKey);
                }

                ApplyRigOverviewChoiceTransformFromSource(source);

                double gap = 8.0;
                double chooserW = (sourceW * 2.0) + gap;
                double chooserH = sourceH;
                // Example: with a 34-wide source at cx = 200, the front chooser starts at 200 − 42
                // = 158, so the R button lands on the source at x = 200.
                double left = frontChoice ? (cx - (sourceW + gap)) : cx;
                double top = cy;

                // Keep the ML/MR diorama choices inside the plugin surface while preserving
                // the click-source anchor. The source becomes one side of the pair; the other
                // side remains immediately adjacent when the source is at a surface edge.
                left = Clamp(left, 12, 1268.0 - chooserW);
                top = Clamp(top, 12, 708.0 - chooserH);

                if (RigOverviewSideChooser != null)
                {
                    RigOverviewSideChooser.Width = chooserW;
                    RigOverviewSideChooser.Height = chooserH;
                }
                Canvas.SetLeft(RigOverviewChoiceLeft, 0);
                Canvas.SetTop(RigOverviewChoiceLeft, 0);
                Canvas.SetLeft(RigOverviewChoiceRight, sourceW + gap);
                Canvas.SetTop(RigOverviewChoiceRight, 0);

                Canvas.SetLeft(RigOverviewSideChooser, left);
                Canvas.SetTop(RigOverviewSideChooser, top);
                // Opacity is set back to 1 as well, since the chooser may still hold a lowered
                // opacity from an earlier state.
                RigOverviewSideChooser.Visibility = Visibility.Visible;
                RigOverviewSideChooser.Opacity = 1.0;
                StartD6DotPulse(RigOverviewChoiceLeft);
                StartD6DotPulse(RigOverviewChoiceRight);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tags the choice button with "RigSetupZone:" plus the resolved zone ID and shows that ID
        /// as its tooltip. When the key resolves to nothing, the button keeps its previous Tag and
        /// ToolTip.
        /// </summary>
        private void ApplyRigOverviewChoiceSetupTag(Button choice, string choiceKey)
        {
            try
            {
                if (choice == null)
                    return;
                string setupZoneId = ResolveRigSetupZoneIdFromOverviewChoiceKey(choiceKey);
                if (!string.IsNullOrWhiteSpace(setupZoneId))
                {
                    choice.Tag = "RigSetupZone:" + setupZoneId;
                    choice.ToolTip = setupZoneId;
                }
            }
            catch
            {
            }
        }

        private string ResolveRigSetupZoneIdFromOverviewChoiceKey(string choiceKey)
        {
            return EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.ResolveVisibleSetupZoneIdFromOverviewChoiceKey(choiceKey);
        }

        /// <summary>
        /// If copying fails, both buttons fall back to a centred origin and the identity transform,
        /// so the chooser never keeps a half-applied transform.
        /// </summary>
        private void ApplyRigOverviewChoiceTransformFromSource(Button source)
        {
            // The two L/R choice buttons must inherit the same visual geometry as the clicked/source shape.
            // We copy the source UIElement's RenderTransformOrigin and RenderTransform to both chooser
            // buttons before display. This is non-layout visual metamorphosis only.
            try
            {
                Point origin = source != null ? source.RenderTransformOrigin : new Point(0.5, 0.5);
                Transform sourceTransform = source != null ? source.RenderTransform : null;
                ApplyRigChoiceTransform(RigOverviewChoiceLeft, origin, sourceTransform);
                ApplyRigChoiceTransform(RigOverviewChoiceRight, origin, sourceTransform);
            }
            catch
            {
                ApplyRigChoiceTransform(RigOverviewChoiceLeft, new Point(0.5, 0.5), null);
                ApplyRigChoiceTransform(RigOverviewChoiceRight, new Point(0.5, 0.5), null);
            }
        }

        /// <summary>
        /// The source transform is copied with CloneCurrentValue, which snapshots its current
        /// animated values into a separate modifiable object. Each button therefore gets its own
        /// instance instead of sharing the source's transform. A null or identity source yields the
        /// identity transform.
        /// </summary>
        private static void ApplyRigChoiceTransform(Button target, Point origin, Transform sourceTransform)
        {
            try
            {
                if (target == null)
                    return;
                target.RenderTransformOrigin = origin;
                if (sourceTransform == null || ReferenceEquals(sourceTransform, Transform.Identity))
                {
                    target.RenderTransform = Transform.Identity;
                    return;
                }
                target.RenderTransform = sourceTransform.CloneCurrentValue();
            }
            catch
            {
                try
                {
                    if (target != null)
                        target.RenderTransform = Transform.Identity;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stops both button pulses before collapsing the chooser, so the buttons are back at full
        /// opacity the next time it opens.
        /// </summary>
        private void HideRigOverviewSideChooser()
        {
            try
            {
                StopD6DotPulse(RigOverviewChoiceLeft);
                StopD6DotPulse(RigOverviewChoiceRight);
                if (RigOverviewSideChooser != null)
                    RigOverviewSideChooser.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a side-pad source ID into the setup key for one side. The five known pad IDs map
        /// to named seat-bottom or backrest zones; any other ID with the backrest or seat-pad
        /// prefix maps to a generic pad key, and everything else maps to the generic detail-region
        /// keys.
        /// </summary>
        private string GetRigPadSideChoiceKey(string sourceKey, bool left)
        {
            // Mirrors back rest/seat bottom side-pad IDs into Rig bridge keys.
            try
            {
                string k = (sourceKey ?? string.Empty).ToLowerInvariant();
                if (k == "goldsidebackrestpadupper") return left ? "Backrest.Top.Left" : "Backrest.Top.Right";
                if (k == "goldsidebackrestpadmiddle") return left ? "Backrest.Center.Left" : "Backrest.Center.Right";
                if (k == "goldsidebackrestpadlower") return left ? "Backrest.Bottom.Left" : "Backrest.Bottom.Right";
                if (k == "goldsideseatpadfront") return left ? "SeatBottom.RL" : "SeatBottom.RR";
                if (k == "goldsideseatpadrear") return left ? "SeatBottom.FL" : "SeatBottom.FR";
                if (k.StartsWith("goldsidebackrestpad", StringComparison.OrdinalIgnoreCase)) return left ? "BackrestPadLeft" : "BackrestPadRight";
                if (k.StartsWith("goldsideseatpad", StringComparison.OrdinalIgnoreCase)) return left ? "SeatPadLeft" : "SeatPadRight";
                return left ? "DetailRegionLeft" : "DetailRegionRight";
            }
            catch
            {
                return left ? "DetailRegionLeft" : "DetailRegionRight";
            }
        }

        /// <summary>
        /// Builds the detail label for a navigation key. Fixed keys get fixed wording, any other
        /// zone ID known to RigSetupZoneCatalog gets its own ID plus " detail", and anything left
        /// over falls back to a generic left or right label.
        /// </summary>
        private string GetRigOverviewChoiceLabel(string key, bool left)
        {
            try
            {
                if (string.Equals(key, "FrontLeft", StringComparison.OrdinalIgnoreCase)) return "Front Left detail";
                if (string.Equals(key, "FrontRight", StringComparison.OrdinalIgnoreCase)) return "Front Right detail";
                if (string.Equals(key, "RearLeft", StringComparison.OrdinalIgnoreCase)) return "Rear Left detail";
                if (string.Equals(key, "RearRight", StringComparison.OrdinalIgnoreCase)) return "Rear Right detail";
                if (string.Equals(key, "DetailRegionLeft", StringComparison.OrdinalIgnoreCase)) return "Left side detail";
                if (string.Equals(key, "DetailRegionRight", StringComparison.OrdinalIgnoreCase)) return "Right side detail";
                if (string.Equals(key, "BackrestPadLeft", StringComparison.OrdinalIgnoreCase)) return "Left backrest haptic pad detail";
                if (string.Equals(key, "BackrestPadRight", StringComparison.OrdinalIgnoreCase)) return "Right backrest haptic pad detail";
                if (string.Equals(key, "SeatPadLeft", StringComparison.OrdinalIgnoreCase)) return "Left seat-bottom haptic pad detail";
                if (string.Equals(key, "SeatPadRight", StringComparison.OrdinalIgnoreCase)) return "Right seat-bottom haptic pad detail";
                if (Core.Setup.RigSetupZoneCatalog.IsKnownZoneId(key)) return key + " detail";
                return left ? "Left detail" : "Right detail";
            }
            catch
            {
                return left ? "Left detail" : "Right detail";
            }
        }

        /// <summary>
        /// Collapses seat-bottom and backrest zone keys, matched without regard to case, into the
        /// matching side-pad key. For example "SeatBottom.Side.Left" and "SeatBottom.RL" both
        /// become "SeatPadLeft", while a key such as "FrontLeft" comes back trimmed with its
        /// original case.
        /// </summary>
        private string ResolveRigOverviewChoiceNavigationKey(string setupKey)
        {
            // Overview ML/MR chooser is a navigation graphic: seat-bottom and backrest
            // setup keys lead to their side pad detail.
            // Keep this mapping in EVLERENSettingsControl.RigDragAndSideChooser.cs, not in hit geometry or setup-zone packet code.
            try
            {
                string trimmed = (setupKey ?? string.Empty).Trim();
                string k = trimmed.ToLowerInvariant();
                if (k == "seatbottom.side.left" || k == "seatbottom.fl" || k == "seatbottom.rl") return "SeatPadLeft";
                if (k == "seatbottom.side.right" || k == "seatbottom.fr" || k == "seatbottom.rr") return "SeatPadRight";
                if (k == "backrest.side.left" || k == "backrest.bottom.left" || k == "backrest.center.left" || k == "backrest.top.left") return "BackrestPadLeft";
                if (k == "backrest.side.right" || k == "backrest.bottom.right" || k == "backrest.center.right" || k == "backrest.top.right") return "BackrestPadRight";
                return trimmed;
            }
            catch
            {
                return setupKey;
            }
        }

        /// <summary>
        /// Navigates to the detail view for the clicked side. It resolves the stored choice key to
        /// a navigation key, hides the chooser first, then updates the label, selection, inspector
        /// and masks with that key. It records the key as both last and current detail and clears
        /// any forward detail before refreshing the hint and showing the detail overlay. A blank
        /// stored key ends the handler before any state changes.
        /// </summary>
        private void RigOverviewSideChoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool left = object.ReferenceEquals(sender, RigOverviewChoiceLeft);
                string rawKey = left ? _rigOverviewChoiceLeftKey : _rigOverviewChoiceRightKey;
                if (string.IsNullOrWhiteSpace(rawKey))
                    return;
                string key = ResolveRigOverviewChoiceNavigationKey(rawKey);

                _rigChooserClickInProgress = true;
                // Clicking an ML/MR choice is the load/update gate. Hide the chooser before telemetry/detail labels
                // are updated so the navigation-complete wording is not covered/obscured by the floating choice UI.
                HideRigOverviewSideChooser();

                _selectedRigZoneLabel = GetRigOverviewChoiceLabel(key, left);
                UpdateRigSelection(key);
                ConfigureRigInspector(key);
                UpdateRigDetailMasks(key, _selectedRigZoneLabel);
                _rigTuningState = "Detail";
                _lastRigDetailKey = key;
                _lastRigDetailLabel = _selectedRigZoneLabel;
                _currentRigDetailKey = key;
                _currentRigDetailLabel = _selectedRigZoneLabel;
                _rigForwardDetailKey = string.Empty;
                _rigForwardDetailLabel = string.Empty;
                ClearD6SelectionPanel();
                UpdateRigTuningNavigationHint();
                ShowRigTuningOverlay("detail");
            }
            catch
            {
            }
            finally
            {
                _rigChooserClickInProgress = false;
            }
        }

        /// <summary>
        /// On hover it starts the button pulse, offers the test-pulse hint, and opens the side
        /// chooser only while the tuning overlay is hidden. When the shared visible overview owns
        /// the surface, it only clears the floating hint.
        /// </summary>
        private void RigHitButton_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // While the shared visible overview is the overview owner, the legacy
                // plugin diorama must not paint plugin-authored click/hover labels. The shared
                // canvas is the single overview hover/click interpreter in that mode.
                if (IsSenderInsideSharedVisibleOverview(sender) || IsSharedVisibleOverviewOwningOverviewSurface())
                {
                    ClearRigFloatingNavHintImmediate();
                    return;
                }

                Button button = sender as Button;
                if (button == null) return;
                StartD6DotPulse(button);
                // Plugin uses the shared test-pulse requester; transient floating text only.
                ShowRigShakerPulseHintIfRelevant(button, e);

                if (!IsRigTuningOverlayVisible())
                {
                    string key = button.Tag as string;
                    TryShowRigOverviewSideChooser(button, key);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the test-pulse hint following the pointer; in shared-overview mode it clears the
        /// plugin's hint and hover info instead.
        /// </summary>
        private void RigHitButton_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsSenderInsideSharedVisibleOverview(sender) || IsSharedVisibleOverviewOwningOverviewSurface())
                {
                    ClearRigFloatingNavHintImmediate();
                    HideRigDetailHoverInfo();
                    return;
                }

                Button button = sender as Button;
                if (button == null) return;
                ShowRigShakerPulseHintIfRelevant(button, e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the one-press hover suppression before anything else, so it holds even when the
        /// shared overview takes the press. Because this is the tunnelling Preview event, marking
        /// it handled also stops the bubbling right-button-down event from reaching other handlers.
        /// </summary>
        private void RigHitButton_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // If the press occurs over a testable Rig target,
                // apply a one-press suppression to surrounding plugin-authored
                // button cards. Hover clears when the mouse leaves the shape.
                SuppressPluginRigHoverUntilLeave(sender as Button);
                // While the shared visible overview is visible, route any right-click
                // inside the overview active area through the shared testpulse/setup canvas.
                if (IsSenderInsideSharedVisibleOverview(sender) || IsSharedVisibleOverviewOwningOverviewSurface())
                {
                    // Only prevent the legacy plugin diorama from composing its own hint text.
                    ClearRigFloatingNavHintImmediate();
                    HideRigDetailHoverInfo();
                    if (e != null)
                        e.Handled = true;
                    return;
                }
                // When the plugin shows a setup-zone hint for this press, the press is marked
                // handled and the flag records it; no test pulse is sent from this path.
                if (TryShowRigSetupZoneRightClickHint(e))
                {
                    // Do not submit test pulse from the plugin's MouseDown path.
                    _rigRightClickHandledUntilRelease = true;
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hands the hover decision to the shared adapter, passing this control's lock check,
        /// tooltip reader, candidate predicate and hint display as delegates. The adapter's
        /// last-hover key output is not used here.
        /// </summary>
        private void ShowRigShakerPulseHintIfRelevant(Button button, MouseEventArgs e)
        {
            try
            {
                // Mouse hover suppression is a hard gate, not only a rendering gate.
                if (IsPluginRigHoverSuppressed(button))
                    return;
                string lastHoverKey;
                EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter
                    .TryShowVisibleTestPulseHoverHintIfRelevant(
                        button,
                        e,
                        new Func<bool>(IsRigFloatingTargetHintLocked),
                        new Func<Button, string>(GetButtonToolTipText),
                        new Func<string, string, bool>(IsRigTestPulseCandidateKey),
                        new Action<MouseEventArgs, string>((args, text) =>
                        {
                            ShowRigFloatingNavHint(args, text, false);
                        }),
                        out lastHoverKey);
            }
            catch
            {
            }
        }

        private bool IsRigTestPulseCandidateKey(string key, string label)
        {
            // Defer the candidate predicate to the shared adapter.
            return EVLEREN.UI.EvlerenPluginVisibleSurfaceConsumptionAdapter.IsVisibleTestPulseCandidateKey(key, label);
        }

        /// <summary>
        /// Clears the hover suppression when the pointer leaves the suppressed zone, stops the
        /// pulse and hides the hover info. Unlike enter and move, it checks only whether the sender
        /// sits inside the shared overview, not whether the shared overview owns the surface.
        /// </summary>
        private void RigHitButton_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Leaving an active shared visible-overview target only clears the plugin diorama hints.
                if (IsSenderInsideSharedVisibleOverview(sender))
                {
                    ClearRigFloatingNavHintImmediate();
                    HideRigDetailHoverInfo();
                    return;
                }

                Button button = sender as Button;
                if (button == null) return;

                string zoneId = GetRigPluginHoverSuppressionKey(button);
                if (_rigPluginHoverSuppressionActive && string.Equals(_rigPluginHoverSuppressedZoneId, zoneId, StringComparison.OrdinalIgnoreCase))
                {
                    _rigPluginHoverSuppressionActive = false;
                    _rigPluginHoverSuppressedZoneId = string.Empty;
                }

                StopD6DotPulse(button);
                HideRigDetailHoverInfo();

                // Waits 240 ms before hiding the chooser, which gives the pointer time to cross
                // from the hit button onto the chooser. The chooser stays open if the pointer is
                // over it when the timer fires, and each timer stops itself on its first tick.
                DispatcherTimer hideChooserTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
                hideChooserTimer.Tick += (s, args) =>
                {
                    try
                    {
                        hideChooserTimer.Stop();
                        if (RigOverviewSideChooser != null && RigOverviewSideChooser.Visibility == Visibility.Visible && !RigOverviewSideChooser.IsMouseOver)
                            HideRigOverviewSideChooser();
                    }
                    catch
                    {
                    }
                };
                hideChooserTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Leaving the chooser hides it at once, with no delay, unlike leaving a hit button.
        /// </summary>
        private void RigOverviewSideChooser_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                HideRigOverviewSideChooser();
            }
            catch
            {
            }
        }
    }
}
