/*
 * Connects the settings control's child elements to their handler methods in one pass: header
 * buttons, scrolling, the rig overview, field-of-view and tuning-detail views, inspector sliders,
 * the premium notice, the selected-handle panel, and the optional advanced and auto-launch panels.
 * Several handlers are shared across sources. One zone-click handler serves the overview zone
 * buttons, the detail dots and the additional shaker zones, and one blank-space mouse-move handler
 * serves all three rig surfaces. Nothing here detaches handlers, so every extra call to
 * AttachLayoutEventHandlers adds another subscription and each handler would then fire once per
 * call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using EVLEREN.UI;

namespace EVLEREN
{
    public partial class EVLERENSettingsControl : UserControl
    {
        /// <summary>
        /// The three parameters may be null and are then skipped. Every other element is read from
        /// the control and dereferenced directly, so this must run after those elements exist, or
        /// the first += on a missing one throws NullReferenceException.
        /// </summary>
        private void AttachLayoutEventHandlers(
            ScrollViewer innerScrollViewer,
            EvlerenPluginAdvancedPanelControl advancedPanel,
            EvlerenPluginAutoLaunchPanelControl autoLaunchPanel)
        {
            // PreviewMouseWheel tunnels from the outer element inward, so this handler sees wheel
            // input before any control inside the scroll viewer does.
            RootScrollViewer.PreviewMouseWheel += RootScrollViewer_OnPreviewMouseWheel;

            PluginHeaderStrip.ReleaseNotesClicked += ReleaseNotesButton_Click;
            PluginHeaderStrip.ResetCurrentGameClicked += ResetCurrentGameButton_Click;
            PluginHeaderStrip.ResetAllGamesClicked += ResetAllGamesButton_Click;
            PluginHeaderStrip.ValidateLicenseClicked += ValidateLicenseButton_Click;
            // GetLicenseButton_Click is also attached to the premium notice, so both entry points
            // run the same code.
            PluginHeaderStrip.GetLicenseClicked += GetLicenseButton_Click;

            // The inner scroll viewer is optional; when present it feeds the same wheel handler as
            // the root, so the handler may be called with either viewer as sender.
            if (innerScrollViewer != null)
            {
                innerScrollViewer.PreviewMouseWheel += RootScrollViewer_OnPreviewMouseWheel;
            }

            // Rig overview
            RigOverviewCanvas.PreviewMouseDown += RigActiveScreen_PreviewMouseDown;
            // RigBlankSpace_MouseMove is shared with the field-of-view layer and the tuning-detail
            // canvas.
            RigOverviewCanvas.MouseMove += RigBlankSpace_MouseMove;
            RigOverviewCanvas.MouseLeftButtonDown += RigOverviewCanvas_MouseLeftButtonDown;
            // The right button uses the Preview (tunnelling) event, so the canvas handler runs
            // before any child element receives the press. The left button uses the bubbling
            // event, which arrives only if no child marked it handled first.
            RigOverviewCanvas.PreviewMouseRightButtonDown += RigOverviewCanvas_PreviewMouseRightButtonDown;

            // The array's element type is inferred from these fields. The foreach below names
            // Button explicitly, which inserts a cast, so any entry that is not a Button throws
            // InvalidCastException at run time.
            var overviewZoneButtons = new[]
            {
                RigHitOutputRearLeft,
                RigHitOutputRearRight,
                RigHitOutputFrontLeft,
                RigHitOutputFrontRight,
                RigHitGoldTopOutputRearLeft,
                RigHitGoldTopOutputRearRight,
                RigHitGoldTopOutputFrontLeft,
                RigHitGoldTopOutputFrontRight,
                RigHitGoldTopRearCentre,
                RigHitGoldTopFrontCentre,
                RigHitGoldTopPowertrain,
                RigHitGoldTopSeatSide,
                RigHitGoldTopPedalUpper,
                RigHitGoldTopPedalMiddle,
                RigHitGoldTopPedalLower,
                RigHitGoldTopFrontUpperHardpoint,
                RigHitGoldTopFrontLowerHardpoint,
                RigHitGoldSidePedalPlateFront,
                RigHitGoldSidePedalPlateRear,
                RigHitGoldSidePedalLink,
                RigHitGoldSideWheelbaseRail,
                RigHitGoldSideUnderSeat,
                RigHitGoldSideSeatBaseDot,
                RigHitGoldSideBackrest,
                RigHitGoldSideRearOutput
            };
            foreach (Button zoneButton in overviewZoneButtons)
            {
                // RigZoneButton_Click also receives detail-dot clicks and
                // RigAdditionalShakerZones.RigZoneClicked, so a change to it affects all three
                // sources.
                zoneButton.Click += RigZoneButton_Click;
            }

            // Field of view
            RigFovCameraButton.Clicked += RigFovCameraButton_Click;

            RigFovIntegratedLayer.MouseMove += RigBlankSpace_MouseMove;
            RigFovIntegratedLayer.MouseLeftButtonDown += RigFovLayer_MouseLeftButtonDown;
            RigFovIntegratedLayer.PreviewMouseRightButtonDown += RigFovLayer_PreviewMouseRightButtonDown;

            // The blank hit catcher gets the same left and right handlers as the integrated layer,
            // so presses on empty field-of-view space act like presses on the layer.
            RigFovBlankHitCatcher.PreviewMouseRightButtonDown += RigFovLayer_PreviewMouseRightButtonDown;
            RigFovBlankHitCatcher.MouseLeftButtonDown += RigFovLayer_MouseLeftButtonDown;

            // Down, move and up together form the drag sequence for the eye marker; removing any
            // one of them breaks dragging.
            RigFovEyeMarker.MouseLeftButtonDown += RigFovEyeMarker_MouseLeftButtonDown;
            RigFovEyeMarker.MouseMove += RigFovEyeMarker_MouseMove;
            RigFovEyeMarker.MouseLeftButtonUp += RigFovEyeMarker_MouseLeftButtonUp;
            // Wheel input over the eye marker goes to the field-of-view input handler rather than
            // to the scroll handler.
            RigFovEyeMarker.PreviewMouseWheel += FovIntegratedInput_PreviewMouseWheel;

            ((UIElement)RigFovOutputCard).MouseEnter += RigFovOutputCard_MouseEnter;
            ((UIElement)RigFovOutputCard).MouseLeave += RigFovOutputCard_MouseLeave;

            RigFovMapButtonsPanel.OpenMapClicked += FovOpenMapButton_Click;
            RigFovMapButtonsPanel.ReloadMapClicked += FovReloadMapButton_Click;

            // RigFovBackButton.BackClicked is a separate event from
            // RigTuningNavControls.BackClicked, and each leads to its own handler.
            RigFovBackButton.BackClicked += RigFovBackButton_Click;

            ((UIElement)RigOverviewSideChooserControl).MouseLeave += RigOverviewSideChooser_MouseLeave;
            // The side chooser reports a choice through SideChoiceClicked and hides on MouseLeave,
            // through the UIElement routed event selected by the cast.
            RigOverviewSideChooserControl.SideChoiceClicked += RigOverviewSideChoice_Click;

            // Tuning detail
            RigTuningOverlay.PreviewMouseDown += RigActiveScreen_PreviewMouseDown;

            // Together with the tuning overlay and the overview canvas, three surfaces share
            // RigActiveScreen_PreviewMouseDown.
            RigTuningDetailCanvas.PreviewMouseDown += RigActiveScreen_PreviewMouseDown;
            RigTuningDetailCanvas.MouseMove += RigBlankSpace_MouseMove;
            RigTuningDetailCanvas.MouseLeftButtonDown += RigTuningDetailCanvas_MouseLeftButtonDown;
            RigTuningDetailCanvas.MouseRightButtonDown += RigTuningDetailCanvas_MouseRightButtonDown;
            // Preview and bubbling handlers for the same button both attach. The preview one runs
            // first on every press; the bubbling one runs later, and only if the press was not
            // marked handled on the way.
            RigTuningDetailCanvas.PreviewMouseLeftButtonDown += RigTuningDetailCanvas_PreviewMouseLeftButtonDown;
            RigTuningDetailCanvas.PreviewMouseRightButtonDown += RigTuningDetailCanvas_PreviewMouseRightButtonDown;
            RigTuningDetailCanvas.PreviewMouseLeftButtonUp += RigTuningDetailCanvas_PreviewMouseLeftButtonUp;
            // MouseLeave lets the canvas clear any state left from hovering when the pointer
            // exits.
            RigTuningDetailCanvas.MouseLeave += RigTuningDetailCanvas_MouseLeave;

            var tyreShapes = new[]
            {
                RigD6TyreOutlineFL,
                RigD6TyreFillFL,
                RigD6TyreOutlineFR,
                RigD6TyreFillFR,
                RigD6TyreOutlineRL,
                RigD6TyreFillRL,
                RigD6TyreOutlineRR,
                RigD6TyreFillRR
            };
            // Outline and fill of each tyre both get the hint handlers, so the hint reacts
            // whichever layer is under the pointer; the explicit Border cast throws if an entry is
            // not a Border.
            foreach (Border tyre in tyreShapes)
            {
                tyre.MouseEnter += RigD6WheelHint_MouseEnter;
                tyre.MouseLeave += RigD6WheelHint_MouseLeave;
            }

            // Declared as Rectangle[] from System.Windows.Shapes, so these hit areas are shapes
            // rather than buttons and take raw mouse-button events instead of Click.
            var regionHits = new Rectangle[]
            {
                RigDetailRegionFrontHit,
                RigDetailRegionLeftHit,
                RigDetailRegionPowertrainHit,
                RigDetailRegionRightHit,
                RigDetailRegionRearHit
            };
            foreach (Rectangle region in regionHits)
            {
                region.MouseLeftButtonDown += RigDetailRegion_MouseLeftButtonDown;
                region.MouseRightButtonDown += RigDetailRegion_MouseRightButtonDown;
            }

            var detailDots = new[]
            {
                RigDetailDotFrontLeftRoadFeel,
                RigDetailDotFrontLeftBrakeFeel,
                RigDetailDotFrontLeftTyreScrub,
                RigDetailDotFrontLeftSuspImpact,
                RigDetailDotFrontLeftSuspVibe,
                RigDetailDotFrontRightSuspVibe,
                RigDetailDotFrontRightSuspImpact,
                RigDetailDotFrontRightBrakeFeel,
                RigDetailDotFrontRightRoadFeel,
                RigDetailDotFrontRightTyreScrub,
                RigDetailDotSteeringHub,
                RigDetailDotClutch,
                RigDetailDotBrake,
                RigDetailDotBrakeAbs,
                RigDetailDotThrottle,
                RigDetailDotShifter,
                RigDetailDotHandbrake,
                RigDetailDotRearLeftRoadFeel,
                RigDetailDotRearLeftBrakeFeel,
                RigDetailDotRearLeftTyreScrub,
                RigDetailDotRearLeftSuspImpact,
                RigDetailDotRearLeftSuspVibe,
                RigDetailDotRearRightSuspVibe,
                RigDetailDotRearRightSuspImpact,
                RigDetailDotRearRightBrakeFeel,
                RigDetailDotRearRightRoadFeel,
                RigDetailDotRearRightTyreScrub
            };
            // Each dot shares the zone-click handler and adds hover enter, move and leave
            // handlers, so moving within a dot can update a hover display continuously.
            foreach (Button dot in detailDots)
            {
                dot.Click += RigZoneButton_Click;
                dot.MouseEnter += RigDetailDot_MouseEnter;
                dot.MouseMove += RigDetailDot_MouseMove;
                dot.MouseLeave += RigDetailDot_MouseLeave;
            }

            RigTuningNavControls.BackClicked += RigTuningBackButton_Click;
            // The forward navigation event is routed to RigSteeringWheelButton_Click.
            RigTuningNavControls.ForwardClicked += RigSteeringWheelButton_Click;

            // Inspector sliders
            var inspectorSliders = new[]
            {
                RigInspectorPrimarySlider,
                RigInspectorSecondarySlider,
                RigInspectorFineSlider1,
                RigInspectorFineSlider2,
                RigInspectorFineSlider3,
                RigInspectorFineSlider4
            };
            foreach (Slider slider in inspectorSliders)
            {
                // Slider.ValueChanged fires whenever Value changes, including when code sets it,
                // so AnySliderChanged also runs on programmatic updates.
                slider.ValueChanged += AnySliderChanged;
            }

            // Premium notice
            ((UIElement)StPremiumToastPanel).PreviewMouseDown += StPremiumToastPanel_PreviewMouseDown;
            ((UIElement)StPremiumToastPanel).MouseEnter += StPremiumToastPanel_MouseEnter;
            // The toast's header press, collapse, licence and preview-toggle actions arrive as
            // separate custom events from the panel.
            StPremiumToastPanel.HeaderMouseLeftButtonDown += StPremiumToastHeader_MouseLeftButtonDown;
            StPremiumToastPanel.CollapseClicked += StPremiumToastCollapseButton_Click;
            StPremiumToastPanel.GetLicenseClicked += GetLicenseButton_Click;
            StPremiumToastPanel.PreviewToggleClicked += StPremiumPreviewToggle_Click;

            // Selected handle panel
            RigSelectedHandlePanel.SelectionPanelPreviewMouseDown += RigD6SelectionPanel_PreviewMouseDown;
            RigSelectedHandlePanel.SelectionPanelMouseEnter += RigD6SelectionPanel_MouseEnter;
            RigSelectedHandlePanel.TcFallbackClicked += RigD7TcFallbackCheck_Click;
            // Each value field commits through two paths, LostFocus and KeyDown, so edits are
            // picked up whether the user tabs away or presses a key.
            RigSelectedHandlePanel.PrimaryTextLostFocus += RigD6SelectedValue_LostFocus;
            RigSelectedHandlePanel.PrimaryTextKeyDown += RigD6SelectedValue_KeyDown;
            RigSelectedHandlePanel.PrimarySliderValueChanged += RigD6PrototypeSlider_ValueChanged;
            RigSelectedHandlePanel.SecondaryTextLostFocus += RigD6SelectedValue2_LostFocus;
            RigSelectedHandlePanel.SecondaryTextKeyDown += RigD6SelectedValue2_KeyDown;
            RigSelectedHandlePanel.SecondarySliderValueChanged += RigD6PrototypeSlider2_ValueChanged;
            RigSelectedHandlePanel.AdvancedExpanderExpandedCollapsed += RigD7AdvancedExpander_ExpandedCollapsed;
            RigSelectedHandlePanel.AdvancedTextLostFocus += RigD7AdvancedValue_LostFocus;
            RigSelectedHandlePanel.AdvancedTextKeyDown += RigD7AdvancedValue_KeyDown;
            RigSelectedHandlePanel.AdvancedSliderValueChanged += RigD7AdvancedSlider_ValueChanged;
            RigSelectedHandlePanel.PanelSliderPreviewMouseWheel += RigD7PanelSlider_PreviewMouseWheel;
            // Press, release and lost mouse capture are all wired. Lost capture covers a drag that
            // ends without a button-up on the slider, so press-time state is not left set.
            RigSelectedHandlePanel.PanelSliderPreviewMouseLeftButtonDown += RigD6PrototypeSlider_PreviewMouseLeftButtonDown;
            RigSelectedHandlePanel.PanelSliderPreviewMouseLeftButtonUp += RigD6PrototypeSlider_PreviewMouseLeftButtonUp;
            RigSelectedHandlePanel.PanelSliderLostMouseCapture += RigD6PrototypeSlider_LostMouseCapture;
            RigSelectedHandlePanel.PanelSliderPreviewMouseDoubleClick += RigD6PrototypeSlider_MouseDoubleClick;

            // Clicks from the additional shaker zones enter the same RigZoneButton_Click path as
            // the zone buttons and detail dots.
            RigAdditionalShakerZones.RigZoneClicked += RigZoneButton_Click;

            // Advanced settings and game auto-launch
            if (advancedPanel != null)
            {
                // With no advanced panel, its setting changes never reach AnySettingChanged.
                advancedPanel.SettingChanged += AnySettingChanged;
            }

            if (autoLaunchPanel != null)
            {
                // All seven auto-launch handlers depend on the panel being present; when it is
                // null none of them attach.
                autoLaunchPanel.UseActiveGameClicked += AutoStartUseActiveGame_Click;
                autoLaunchPanel.ReloadClicked += AutoStartReload_Click;
                autoLaunchPanel.SaveClicked += AutoStartSave_Click;
                autoLaunchPanel.AddRowClicked += AutoStartAddRow_Click;
                autoLaunchPanel.RemoveSelectedRowClicked += AutoStartRemoveSelectedRow_Click;
                autoLaunchPanel.BrowseExeClicked += AutoStartBrowseExe_Click;
                autoLaunchPanel.GameSelectionChanged += AutoStartGame_SelectionChanged;
            }
        }
    }
}
