/*
 * Maps each TelemetrySignalId to an ordered array of property-path strings naming where a value
 * for that signal may be found. Get does the lookup. Whole-vehicle signals return the shared
 * static arrays declared in this class. Per-wheel signals call a builder that assembles a new
 * array on each call from three suffix forms of the wheel: a two-digit Id (01 to 04), a two-letter
 * code (FL, FR, RL, RR) and a position word such as FrontLeft. The public Is...LikePropertyName
 * predicates separately classify any property name by prefix and keyword and do not use Get.
 */
using System;
using System.Globalization;

namespace EVLEREN.Core.Telemetry
{
    public static partial class TelemetryCandidateCatalog
    {
        /// <summary>
        /// Returns the candidate list for one signal. A value with no case falls through to the
        /// shared Empty array rather than null, so callers can iterate the result without a null
        /// check. In every per-wheel case the index is 1 to 4 in the order FL, FR, RL, RR, which is
        /// exactly the range CodeFromIndex maps to a code.
        /// </summary>
        public static string[] Get(TelemetrySignalId signal)
        {
            switch (signal)
            {
                // WheelLoad and WheelSpeed receive only the position word and derive the
                // two-letter code from the index through CodeFromIndex. The other per-wheel cases
                // pass the code explicitly, so the index, code and position arguments of each call
                // must name the same wheel.
                case TelemetrySignalId.WheelLoadFL: return WheelLoad(1, "FrontLeft");
                case TelemetrySignalId.WheelLoadFR: return WheelLoad(2, "FrontRight");
                case TelemetrySignalId.WheelLoadRL: return WheelLoad(3, "RearLeft");
                case TelemetrySignalId.WheelLoadRR: return WheelLoad(4, "RearRight");
                // Example: SuspensionTravelFL calls SuspensionTravel(1, "FL", "FrontLeft"), so the
                // id is "01" and the list begins with
                // DataCorePlugin.GameRawData.Physics.SuspensionTravel01, followed by
                // ...Physics.SuspensionTravelFL.
                case TelemetrySignalId.SuspensionTravelFL: return SuspensionTravel(1, "FL", "FrontLeft");
                case TelemetrySignalId.SuspensionTravelFR: return SuspensionTravel(2, "FR", "FrontRight");
                case TelemetrySignalId.SuspensionTravelRL: return SuspensionTravel(3, "RL", "RearLeft");
                case TelemetrySignalId.SuspensionTravelRR: return SuspensionTravel(4, "RR", "RearRight");
                case TelemetrySignalId.SuspensionVelocityFL: return SuspensionVelocity(1, "FL", "FrontLeft");
                case TelemetrySignalId.SuspensionVelocityFR: return SuspensionVelocity(2, "FR", "FrontRight");
                case TelemetrySignalId.SuspensionVelocityRL: return SuspensionVelocity(3, "RL", "RearLeft");
                case TelemetrySignalId.SuspensionVelocityRR: return SuspensionVelocity(4, "RR", "RearRight");
                // WheelAngularSpeed uses all three suffix forms, so each of these four calls
                // carries index, code and position for one wheel.
                case TelemetrySignalId.WheelAngularSpeedFL: return WheelAngularSpeed(1, "FL", "FrontLeft");
                case TelemetrySignalId.WheelAngularSpeedFR: return WheelAngularSpeed(2, "FR", "FrontRight");
                case TelemetrySignalId.WheelAngularSpeedRL: return WheelAngularSpeed(3, "RL", "RearLeft");
                case TelemetrySignalId.WheelAngularSpeedRR: return WheelAngularSpeed(4, "RR", "RearRight");
                // WheelSpeed lists contain the same mLongitudinalPatchVel and
                // mLongitudinalGroundVel fields that the PatchLongitudinal...Velocity signals
                // return on their own, so one property can be a candidate for both kinds of
                // signal.
                case TelemetrySignalId.WheelSpeedFL: return WheelSpeed(1, "FrontLeft");
                case TelemetrySignalId.WheelSpeedFR: return WheelSpeed(2, "FrontRight");
                case TelemetrySignalId.WheelSpeedRL: return WheelSpeed(3, "RearLeft");
                case TelemetrySignalId.WheelSpeedRR: return WheelSpeed(4, "RearRight");

                // These ten cases return the static arrays themselves, not copies, so every call
                // for the same signal yields the same instance.
                case TelemetrySignalId.AbsActiveLevel: return AbsActiveLevel;
                case TelemetrySignalId.AbsEnabledLevel: return AbsEnabledLevel;
                case TelemetrySignalId.TcEnabledLevel: return TcEnabledLevel;
                case TelemetrySignalId.TcProxyLevel: return TcProxyLevel;
                case TelemetrySignalId.EngineRpm: return EngineRpm;
                case TelemetrySignalId.EngineMaxRpm: return EngineMaxRpm;
                case TelemetrySignalId.GearRaw: return GearRaw;
                case TelemetrySignalId.ClutchPosition: return ClutchPosition;
                case TelemetrySignalId.ClutchSlipLevel: return ClutchSlipLevel;
                case TelemetrySignalId.ClutchOverheatedLevel: return ClutchOverheatedLevel;

                // ViperLongSlip takes only the two-letter code. Its single path uses the
                // ViperDataPlugin prefix, so none of the Is...LikePropertyName predicates would
                // accept it, since they all require a DataCorePlugin.Game prefix.
                case TelemetrySignalId.ViperLongSlipFL: return ViperLongSlip("FL");
                case TelemetrySignalId.ViperLongSlipFR: return ViperLongSlip("FR");
                case TelemetrySignalId.ViperLongSlipRL: return ViperLongSlip("RL");
                case TelemetrySignalId.ViperLongSlipRR: return ViperLongSlip("RR");

                // TyreSlip puts the position-word paths first, such as TireCombinedSlipFrontLeft,
                // before any Id- or code-based path.
                case TelemetrySignalId.TyreSlipFL: return TyreSlip(1, "FL", "FrontLeft");
                case TelemetrySignalId.TyreSlipFR: return TyreSlip(2, "FR", "FrontRight");
                case TelemetrySignalId.TyreSlipRL: return TyreSlip(3, "RL", "RearLeft");
                case TelemetrySignalId.TyreSlipRR: return TyreSlip(4, "RR", "RearRight");

                // The semantic string is spliced between "m" and "Vel". Index 2 with
                // LongitudinalPatch gives
                // DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels02.mLongitudinalPatchVel.
                // The sixteen patch-velocity cases therefore yield one-element arrays that differ
                // only in wheel number and semantic.
                case TelemetrySignalId.PatchLongitudinalPatchVelocityFL: return WheelPatchVelocity(1, "LongitudinalPatch");
                case TelemetrySignalId.PatchLongitudinalPatchVelocityFR: return WheelPatchVelocity(2, "LongitudinalPatch");
                case TelemetrySignalId.PatchLongitudinalPatchVelocityRL: return WheelPatchVelocity(3, "LongitudinalPatch");
                case TelemetrySignalId.PatchLongitudinalPatchVelocityRR: return WheelPatchVelocity(4, "LongitudinalPatch");
                case TelemetrySignalId.PatchLongitudinalGroundVelocityFL: return WheelPatchVelocity(1, "LongitudinalGround");
                case TelemetrySignalId.PatchLongitudinalGroundVelocityFR: return WheelPatchVelocity(2, "LongitudinalGround");
                case TelemetrySignalId.PatchLongitudinalGroundVelocityRL: return WheelPatchVelocity(3, "LongitudinalGround");
                case TelemetrySignalId.PatchLongitudinalGroundVelocityRR: return WheelPatchVelocity(4, "LongitudinalGround");
                case TelemetrySignalId.PatchLateralPatchVelocityFL: return WheelPatchVelocity(1, "LateralPatch");
                case TelemetrySignalId.PatchLateralPatchVelocityFR: return WheelPatchVelocity(2, "LateralPatch");
                case TelemetrySignalId.PatchLateralPatchVelocityRL: return WheelPatchVelocity(3, "LateralPatch");
                case TelemetrySignalId.PatchLateralPatchVelocityRR: return WheelPatchVelocity(4, "LateralPatch");
                case TelemetrySignalId.PatchLateralGroundVelocityFL: return WheelPatchVelocity(1, "LateralGround");
                case TelemetrySignalId.PatchLateralGroundVelocityFR: return WheelPatchVelocity(2, "LateralGround");
                case TelemetrySignalId.PatchLateralGroundVelocityRL: return WheelPatchVelocity(3, "LateralGround");
                case TelemetrySignalId.PatchLateralGroundVelocityRR: return WheelPatchVelocity(4, "LateralGround");
                // GripFraction and, further down, TyreRadius take only the index because their
                // paths use nothing but the two-digit Id.
                case TelemetrySignalId.GripFractionFL: return GripFraction(1);
                case TelemetrySignalId.GripFractionFR: return GripFraction(2);
                case TelemetrySignalId.GripFractionRL: return GripFraction(3);
                case TelemetrySignalId.GripFractionRR: return GripFraction(4);
                // From here through WheelDetached each builder gets index, code and position for
                // the same wheel. For example, TyrePressure(3, "RL", "RearLeft") yields
                // GameData.TyrePressureRearLeft first and ...Main.carPlayer.tires03.pressure last.
                case TelemetrySignalId.TyrePressureFL: return TyrePressure(1, "FL", "FrontLeft");
                case TelemetrySignalId.TyrePressureFR: return TyrePressure(2, "FR", "FrontRight");
                case TelemetrySignalId.TyrePressureRL: return TyrePressure(3, "RL", "RearLeft");
                case TelemetrySignalId.TyrePressureRR: return TyrePressure(4, "RR", "RearRight");
                case TelemetrySignalId.TyreTemperatureFL: return TyreTemperature(1, "FL", "FrontLeft");
                case TelemetrySignalId.TyreTemperatureFR: return TyreTemperature(2, "FR", "FrontRight");
                case TelemetrySignalId.TyreTemperatureRL: return TyreTemperature(3, "RL", "RearLeft");
                case TelemetrySignalId.TyreTemperatureRR: return TyreTemperature(4, "RR", "RearRight");
                case TelemetrySignalId.TyreRadiusFL: return TyreRadius(1);
                case TelemetrySignalId.TyreRadiusFR: return TyreRadius(2);
                case TelemetrySignalId.TyreRadiusRL: return TyreRadius(3);
                case TelemetrySignalId.TyreRadiusRR: return TyreRadius(4);
                case TelemetrySignalId.TyreWearFL: return TyreWear(1, "FL", "FrontLeft");
                case TelemetrySignalId.TyreWearFR: return TyreWear(2, "FR", "FrontRight");
                case TelemetrySignalId.TyreWearRL: return TyreWear(3, "RL", "RearLeft");
                case TelemetrySignalId.TyreWearRR: return TyreWear(4, "RR", "RearRight");

                case TelemetrySignalId.SurfaceTypeFL: return SurfaceType(1, "FL", "FrontLeft");
                case TelemetrySignalId.SurfaceTypeFR: return SurfaceType(2, "FR", "FrontRight");
                case TelemetrySignalId.SurfaceTypeRL: return SurfaceType(3, "RL", "RearLeft");
                case TelemetrySignalId.SurfaceTypeRR: return SurfaceType(4, "RR", "RearRight");

                case TelemetrySignalId.CamberFL: return Camber(1, "FL", "FrontLeft");
                case TelemetrySignalId.CamberFR: return Camber(2, "FR", "FrontRight");
                case TelemetrySignalId.CamberRL: return Camber(3, "RL", "RearLeft");
                case TelemetrySignalId.CamberRR: return Camber(4, "RR", "RearRight");

                case TelemetrySignalId.ToeFL: return Toe(1, "FL", "FrontLeft");
                case TelemetrySignalId.ToeFR: return Toe(2, "FR", "FrontRight");
                case TelemetrySignalId.ToeRL: return Toe(3, "RL", "RearLeft");
                case TelemetrySignalId.ToeRR: return Toe(4, "RR", "RearRight");

                // Every path built by TyreFlat and WheelDetached contains flat, puncture or
                // detached, so each also passes IsWheelFaultLikePropertyName.
                case TelemetrySignalId.TyreFlatFL: return TyreFlat(1, "FL", "FrontLeft");
                case TelemetrySignalId.TyreFlatFR: return TyreFlat(2, "FR", "FrontRight");
                case TelemetrySignalId.TyreFlatRL: return TyreFlat(3, "RL", "RearLeft");
                case TelemetrySignalId.TyreFlatRR: return TyreFlat(4, "RR", "RearRight");

                case TelemetrySignalId.WheelDetachedFL: return WheelDetached(1, "FL", "FrontLeft");
                case TelemetrySignalId.WheelDetachedFR: return WheelDetached(2, "FR", "FrontRight");
                case TelemetrySignalId.WheelDetachedRL: return WheelDetached(3, "RL", "RearLeft");
                case TelemetrySignalId.WheelDetachedRR: return WheelDetached(4, "RR", "RearRight");
                // From here on the whole-vehicle signals again return the shared static arrays.
                case TelemetrySignalId.VehicleSpeedKmh: return VehicleSpeedKmh;
                case TelemetrySignalId.VehicleSpeedMs: return VehicleSpeedMs;
                case TelemetrySignalId.BodyMotionSurge: return BodyMotionSurge;
                case TelemetrySignalId.BodyMotionSway: return BodyMotionSway;
                case TelemetrySignalId.BodyMotionHeave: return BodyMotionHeave;
                case TelemetrySignalId.ChassisAccelerationX: return ChassisAccelerationX;
                case TelemetrySignalId.ChassisAccelerationY: return ChassisAccelerationY;
                case TelemetrySignalId.ChassisAccelerationZ: return ChassisAccelerationZ;
                case TelemetrySignalId.SteeringAngle: return SteeringAngle;
                case TelemetrySignalId.SteeringInput: return SteeringInput;
                case TelemetrySignalId.HandbrakeInput: return HandbrakeInput;
                case TelemetrySignalId.TyreTemperatureAverage: return TyreTemperatureAverage;
                case TelemetrySignalId.TyreTemperatureMaximum: return TyreTemperatureMaximum;
            }

            // Reached for every signal not matched above; returning Empty keeps the result
            // non-null.
            return Empty;
        }

        /// <summary>
        /// Builds sixteen load paths for one wheel from the index and position word, deriving the
        /// two-letter code itself. For index 1 and FrontLeft it yields names such as
        /// Physics.WheelLoad01, Physics.WheelLoadFL, GameRawData.WheelLoadFrontLeft and
        /// GameRawData.TireLoad.FrontLeft, the last with a dot before the position word. For an
        /// index outside 1 to 4, CodeFromIndex adds nothing, leaving bare names such as
        /// GameData.WheelLoad in the list.
        /// </summary>
        private static string[] WheelLoad(int index, string position)
        {
            // Formatted once per call because several entries in the array reuse it.
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.WheelLoad" + id,
                "DataCorePlugin.GameRawData.Physics.WheelLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameData.WheelLoad" + CodeFromIndex(index),

                "DataCorePlugin.GameRawData.WheelLoad" + position,
                "DataCorePlugin.GameRawData.WheelLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTireLoad",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mSuspForce",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_forceLS.y",
                "DataCorePlugin.GameRawData.PacketMotionExData.m_wheelVertForce" + id,
                "DataCorePlugin.GameRawData.TireLoad." + position,
                "DataCorePlugin.GameRawData.TyreLoad." + position,
                "DataCorePlugin.GameRawData.TireLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.TyreLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameData.TireLoad" + position,
                "DataCorePlugin.GameData.TyreLoad" + position,

                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".loadVertical"
            };
        }

        /// <summary>
        /// Seven angular-speed paths for one wheel, using all three suffix forms. The
        /// CurrentPlayerTelemetry entry reads the wheel's mRotation field, and the two GameData
        /// entries come last, position word before Id.
        /// </summary>
        private static string[] WheelAngularSpeed(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.WheelAngularSpeed" + id,
                "DataCorePlugin.GameRawData.Physics.WheelAngularSpeed" + code,
                "DataCorePlugin.GameRawData.WheelAngularSpeed" + code,
                "DataCorePlugin.GameRawData.WheelAngularSpeed" + position,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mRotation",
                "DataCorePlugin.GameData.WheelAngularSpeed" + position,
                "DataCorePlugin.GameData.WheelAngularSpeed" + id
            };
        }

        /// <summary>
        /// Ten wheel-speed paths. Like WheelLoad, it derives the code with CodeFromIndex. The
        /// CurrentPlayerTelemetry entries point at the longitudinal patch and ground velocity
        /// fields, patch first, and the GameData position and Id forms close the list.
        /// </summary>
        private static string[] WheelSpeed(int index, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.WheelSpeed" + id,
                "DataCorePlugin.GameRawData.Physics.WheelSpeed" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.WheelSpeed" + position,
                "DataCorePlugin.GameRawData.WheelSpeed" + CodeFromIndex(index),
                "DataCorePlugin.GameData.WheelSpeed" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.PacketMotionExData.m_wheelSpeed" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mLongitudinalPatchVel",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mLongitudinalGroundVel",
                "DataCorePlugin.GameData.WheelSpeed" + position,
                "DataCorePlugin.GameData.WheelSpeed" + id
            };
        }

        /// <summary>
        /// Builds thirty-four paths, the longest per-wheel list. Travel, position, height,
        /// deflection and location names come first. The eight entries from Physics.WheelLoad
        /// through TireLoad.position, plus the final loadVertical, are the same strings WheelLoad
        /// builds for that wheel. A wheel-load property is therefore also a travel candidate,
        /// placed after every travel-named path except m_springStrain and the carPlayer
        /// displacement fields.
        /// </summary>
        private static string[] SuspensionTravel(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.SuspensionTravel" + id,
                "DataCorePlugin.GameRawData.Physics.SuspensionTravel" + code,
                "DataCorePlugin.GameRawData.SuspensionTravel" + code,
                "DataCorePlugin.GameRawData.SuspensionTravel" + position,
                "DataCorePlugin.GameRawData.SuspensionPosition" + position,
                "DataCorePlugin.GameRawData.NormalizedSuspensionTravel" + position,
                "DataCorePlugin.GameRawData.SuspensionTravelMeters" + position,
                "DataCorePlugin.GameRawData.Tire_SusHeight" + id,
                "DataCorePlugin.GameRawData.Tyre_SusHeight" + id,
                "DataCorePlugin.GameData.Tire_SusHeight" + id,
                "DataCorePlugin.GameData.Tyre_SusHeight" + id,
                "DataCorePlugin.GameData.SuspensionTravel" + code,
                "DataCorePlugin.GameData.SuspensionTravel" + position,
                "DataCorePlugin.GameData.SuspensionTravel" + id,
                "DataCorePlugin.GameRawData.mSuspensionTravel" + id,
                "DataCorePlugin.GameRawData.mSuspensionPosition" + id,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_suspensionPosition" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mSuspensionDeflection",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mRideHeight",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mVerticalTireDeflection",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mWheelLocation",
                "DataCorePlugin.GameRawData.Physics.WheelLoad" + id,
                "DataCorePlugin.GameRawData.Physics.WheelLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameData.WheelLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.WheelLoad" + position,
                "DataCorePlugin.GameRawData.WheelLoad" + CodeFromIndex(index),
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTireLoad",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mSuspForce",
                "DataCorePlugin.GameRawData.TireLoad." + position,
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_springStrain",

                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".suspensionDisplacement",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".suspensionDispNorm",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".positionVertical",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".loadVertical"
            };
        }

        /// <summary>
        /// Eleven velocity paths for one wheel. PacketMotionExData.m_suspensionAcceleration sits
        /// right after m_suspensionVelocity in the same list, and the carPlayer suspensionVelocity
        /// and PlayerTelemetry m_damperVelocity fields close it. The position word appears only in
        /// the GameRawData root entry and one GameData entry.
        /// </summary>
        private static string[] SuspensionVelocity(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.SuspensionVelocity" + id,
                "DataCorePlugin.GameRawData.Physics.SuspensionVelocity" + code,
                "DataCorePlugin.GameRawData.SuspensionVelocity" + position,
                "DataCorePlugin.GameData.SuspensionVelocity" + code,
                "DataCorePlugin.GameData.SuspensionVelocity" + position,
                "DataCorePlugin.GameData.SuspensionVelocity" + id,
                "DataCorePlugin.GameRawData.mSuspensionVelocity" + id,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_suspensionVelocity" + id,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_suspensionAcceleration" + id,

                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".suspensionVelocity",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_damperVelocity"
            };
        }

        /// <summary>
        /// Returns a one-element list in which the code follows an underscore, so "RR" gives
        /// ViperDataPlugin.CalcLngWheelSlip.Computed.LngWheelSlip_RR. No Id or position form is
        /// produced.
        /// </summary>
        private static string[] ViperLongSlip(string code)
        {
            return new[]
            {
                "ViperDataPlugin.CalcLngWheelSlip.Computed.LngWheelSlip_" + code
            };
        }

        /// <summary>
        /// Twenty-one slip paths for one wheel. Combined slip, slip ratio and slip angle names by
        /// position word lead. WheelSlip and SlipRatio names by Id and code follow, then
        /// mTyreSlipSpeed, then angle-before-ratio pairs from PacketMotionExData, carPlayer and
        /// PlayerTelemetry. Slip angle and slip ratio paths share this one list, so a single
        /// signal's candidates name both kinds of quantity.
        /// </summary>
        private static string[] TyreSlip(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.TireCombinedSlip" + position,
                "DataCorePlugin.GameRawData.TireSlipRatio" + position,
                "DataCorePlugin.GameRawData.TireSlipAngle" + position,
                "DataCorePlugin.GameRawData.Physics.WheelSlip" + id,
                "DataCorePlugin.GameRawData.Physics.WheelSlip" + code,
                "DataCorePlugin.GameRawData.WheelSlip" + position,
                "DataCorePlugin.GameData.WheelSlip" + position,
                "DataCorePlugin.GameData.WheelSlip" + id,
                "DataCorePlugin.GameRawData.Physics.SlipRatio" + id,
                "DataCorePlugin.GameRawData.Physics.SlipRatio" + code,
                "DataCorePlugin.GameRawData.SlipRatio" + code,
                "DataCorePlugin.GameData.Physics.SlipRatio" + id,
                "DataCorePlugin.GameData.Physics.SlipRatio" + code,
                "DataCorePlugin.GameData.SlipRatio" + code,
                "DataCorePlugin.GameRawData.mTyreSlipSpeed" + id,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_wheelSlipAngle" + id,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_wheelSlipRatio" + id,

                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".slipAngle",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".slipRatio",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_slipAngle",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_slipRatio"
            };
        }

        /// <summary>
        /// Returns one path built as mWheels plus Id plus ".m" plus semantic plus "Vel". Semantic
        /// is inserted exactly as given, so its casing must match the field name, as in
        /// LongitudinalGround giving mWheels04.mLongitudinalGroundVel for index 4.
        /// </summary>
        private static string[] WheelPatchVelocity(int index, string semantic)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".m" + semantic + "Vel"
            };
        }

        /// <summary>
        /// One-element list naming the wheel's mGripFract field under CurrentPlayerTelemetry, e.g.
        /// mWheels03.mGripFract for index 3.
        /// </summary>
        private static string[] GripFraction(int index)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mGripFract"
            };
        }


        /// <summary>
        /// Fifteen pressure paths. The four GameData position and code forms (Tyre before Tire)
        /// come first, then Id-based GameRawData names in Tyre/Tire pairs. Then come one
        /// PacketCarTelemetryData field, two CurrentPlayerTelemetry fields, one PlayerTelemetry
        /// field and the carPlayer pressure field.
        /// </summary>
        private static string[] TyrePressure(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameData.TyrePressure" + position,
                "DataCorePlugin.GameData.TirePressure" + position,
                "DataCorePlugin.GameData.TyrePressure" + code,
                "DataCorePlugin.GameData.TirePressure" + code,
                "DataCorePlugin.GameRawData.Physics.TyrePressure" + id,
                "DataCorePlugin.GameRawData.Physics.TirePressure" + id,
                "DataCorePlugin.GameRawData.TyrePressure" + id,
                "DataCorePlugin.GameRawData.TirePressure" + id,
                "DataCorePlugin.GameRawData.mTyrePressure" + id,
                "DataCorePlugin.GameRawData.mTirePressure" + id,
                "DataCorePlugin.GameRawData.PacketCarTelemetryData.m_tyresPressure" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mPressure",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTirePressure",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_tyrePressure",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".pressure"
            };
        }

        /// <summary>
        /// Twenty-nine temperature paths per wheel. The six GameData word forms (Tyre, Tire, Tyres,
        /// Tires by position; Tyre, Tire by code) lead. The PacketCarTelemetryData entries list
        /// surface temperature before inner temperature, and the carPlayer entries finish with
        /// temperature, temp, coreTemperature and surfaceTemperature.
        /// </summary>
        private static string[] TyreTemperature(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameData.TyreTemperature" + position,
                "DataCorePlugin.GameData.TireTemperature" + position,
                "DataCorePlugin.GameData.TyresTemperature" + position,
                "DataCorePlugin.GameData.TiresTemperature" + position,
                "DataCorePlugin.GameData.TyreTemperature" + code,
                "DataCorePlugin.GameData.TireTemperature" + code,
                "DataCorePlugin.GameRawData.Physics.TyreTemperature" + id,
                "DataCorePlugin.GameRawData.Physics.TireTemperature" + id,
                "DataCorePlugin.GameRawData.Physics.TyreTemp" + id,
                "DataCorePlugin.GameRawData.Physics.TireTemp" + id,
                "DataCorePlugin.GameRawData.TyreTemperature" + id,
                "DataCorePlugin.GameRawData.TireTemperature" + id,
                "DataCorePlugin.GameRawData.Tire_SurfaceTemperature" + id,
                "DataCorePlugin.GameRawData.Tyre_SurfaceTemperature" + id,
                "DataCorePlugin.GameData.Tire_SurfaceTemperature" + id,
                "DataCorePlugin.GameData.Tyre_SurfaceTemperature" + id,
                "DataCorePlugin.GameRawData.mTyreTemp" + id,
                "DataCorePlugin.GameRawData.mTireTemp" + id,
                "DataCorePlugin.GameRawData.mTyreTemperature" + id,
                "DataCorePlugin.GameRawData.mTireTemperature" + id,
                "DataCorePlugin.GameRawData.PacketCarTelemetryData.m_tyresSurfaceTemperature" + id,
                "DataCorePlugin.GameRawData.PacketCarTelemetryData.m_tyresInnerTemperature" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTemperature",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTireTemperature",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_temperature",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".temperature",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".temp",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".coreTemperature",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".surfaceTemperature"
            };
        }

        /// <summary>
        /// Six radius paths built from the Id alone: Tire_TireRadius and Tyre_TyreRadius under
        /// GameRawData, the unprefixed TireRadius and TyreRadius, then the same underscore forms
        /// under GameData.
        /// </summary>
        private static string[] TyreRadius(int index)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Tire_TireRadius" + id,
                "DataCorePlugin.GameRawData.Tyre_TyreRadius" + id,
                "DataCorePlugin.GameRawData.TireRadius" + id,
                "DataCorePlugin.GameRawData.TyreRadius" + id,
                "DataCorePlugin.GameData.Tire_TireRadius" + id,
                "DataCorePlugin.GameData.Tyre_TyreRadius" + id
            };
        }

        /// <summary>
        /// Fifteen wear paths in the same source order as TyrePressure, with Wear in place of
        /// Pressure and m_tyresWear as the PacketCarTelemetryData field.
        /// </summary>
        private static string[] TyreWear(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameData.TyreWear" + position,
                "DataCorePlugin.GameData.TireWear" + position,
                "DataCorePlugin.GameData.TyreWear" + code,
                "DataCorePlugin.GameData.TireWear" + code,
                "DataCorePlugin.GameRawData.Physics.TyreWear" + id,
                "DataCorePlugin.GameRawData.Physics.TireWear" + id,
                "DataCorePlugin.GameRawData.TyreWear" + id,
                "DataCorePlugin.GameRawData.TireWear" + id,
                "DataCorePlugin.GameRawData.mTyreWear" + id,
                "DataCorePlugin.GameRawData.mTireWear" + id,
                "DataCorePlugin.GameRawData.PacketCarTelemetryData.m_tyresWear" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mWear",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTireWear",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_wear",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".wear"
            };
        }

        /// <summary>
        /// Eighteen surface paths: five GameRawData.Physics Id forms, four GameRawData code and
        /// position forms, then structure fields. Within each structure the terrain-named fields
        /// (mTerrain, mTerrainName, m_terrainName, terrain) follow its surface-type field.
        /// </summary>
        private static string[] SurfaceType(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.SurfaceType" + id,
                "DataCorePlugin.GameRawData.Physics.Surface" + id,
                "DataCorePlugin.GameRawData.Physics.WheelSurface" + id,
                "DataCorePlugin.GameRawData.Physics.TyreSurface" + id,
                "DataCorePlugin.GameRawData.Physics.TireSurface" + id,
                "DataCorePlugin.GameRawData.SurfaceType" + code,
                "DataCorePlugin.GameRawData.SurfaceType" + position,
                "DataCorePlugin.GameRawData.WheelSurface" + code,
                "DataCorePlugin.GameRawData.WheelSurface" + position,
                "DataCorePlugin.GameRawData.PacketMotionExData.m_surfaceType" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mSurfaceType",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTerrain",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mTerrainName",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_surfaceType",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_terrainName",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".surface",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".surfaceType",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".terrain"
            };
        }

        /// <summary>
        /// Ten camber paths. Physics entries use the Id except one Physics code form, the
        /// GameRawData root entries take position then code, and three structure fields follow.
        /// </summary>
        private static string[] Camber(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.Camber" + id,
                "DataCorePlugin.GameRawData.Physics.Camber" + code,
                "DataCorePlugin.GameRawData.Physics.WheelCamber" + id,
                "DataCorePlugin.GameRawData.Physics.TyreCamber" + id,
                "DataCorePlugin.GameRawData.Physics.TireCamber" + id,
                "DataCorePlugin.GameRawData.Camber" + position,
                "DataCorePlugin.GameRawData.Camber" + code,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mCamber",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_camber",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".camber"
            };
        }

        /// <summary>
        /// Thirteen toe paths laid out as in Camber, with ToeAngle and toeAngle variants added next
        /// to the plain toe names.
        /// </summary>
        private static string[] Toe(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.Toe" + id,
                "DataCorePlugin.GameRawData.Physics.Toe" + code,
                "DataCorePlugin.GameRawData.Physics.ToeAngle" + id,
                "DataCorePlugin.GameRawData.Physics.WheelToe" + id,
                "DataCorePlugin.GameRawData.Physics.TyreToe" + id,
                "DataCorePlugin.GameRawData.Physics.TireToe" + id,
                "DataCorePlugin.GameRawData.Toe" + position,
                "DataCorePlugin.GameRawData.Toe" + code,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mToe",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mToeAngle",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_toe",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".toe",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".toeAngle"
            };
        }

        /// <summary>
        /// Eighteen paths combining Flat, IsFlat and Puncture names. At the GameRawData root the
        /// position-word forms precede the code forms, and the Physics and m-prefixed groups list
        /// Tyre before Tire.
        /// </summary>
        private static string[] TyreFlat(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.TyreFlat" + id,
                "DataCorePlugin.GameRawData.Physics.TireFlat" + id,
                "DataCorePlugin.GameRawData.Physics.IsTyreFlat" + id,
                "DataCorePlugin.GameRawData.Physics.IsTireFlat" + id,
                "DataCorePlugin.GameRawData.Physics.TyrePuncture" + id,
                "DataCorePlugin.GameRawData.Physics.TirePuncture" + id,
                "DataCorePlugin.GameRawData.TyreFlat" + position,
                "DataCorePlugin.GameRawData.TireFlat" + position,
                "DataCorePlugin.GameRawData.TyreFlat" + code,
                "DataCorePlugin.GameRawData.TireFlat" + code,
                "DataCorePlugin.GameRawData.mTyreFlat" + id,
                "DataCorePlugin.GameRawData.mTireFlat" + id,
                "DataCorePlugin.GameRawData.mPuncture" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mFlat",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mPuncture",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_flat",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".flat",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".puncture"
            };
        }

        /// <summary>
        /// Fifteen detachment paths. Within the Physics and m-prefixed groups the Wheel, Tyre and
        /// Tire spellings appear in that order, and the root GameRawData group takes position
        /// before code.
        /// </summary>
        private static string[] WheelDetached(int index, string code, string position)
        {
            string id = Id(index);

            return new[]
            {
                "DataCorePlugin.GameRawData.Physics.WheelDetached" + id,
                "DataCorePlugin.GameRawData.Physics.TyreDetached" + id,
                "DataCorePlugin.GameRawData.Physics.TireDetached" + id,
                "DataCorePlugin.GameRawData.WheelDetached" + position,
                "DataCorePlugin.GameRawData.WheelDetached" + code,
                "DataCorePlugin.GameRawData.TyreDetached" + position,
                "DataCorePlugin.GameRawData.TireDetached" + position,
                "DataCorePlugin.GameRawData.mWheelDetached" + id,
                "DataCorePlugin.GameRawData.mTyreDetached" + id,
                "DataCorePlugin.GameRawData.mTireDetached" + id,
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mDetached",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels" + id + ".mWheelDetached",
                "DataCorePlugin.GameRawData.PlayerTelemetry.m_wheels" + id + ".m_detached",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".detached",
                "DataCorePlugin.GameRawData.Main.carPlayer.tires" + id + ".wheelDetached"
            };
        }

        /// <summary>
        /// Classifies a property name as slip-related by keyword. After the blank and prefix
        /// checks, the name is lower-cased and accepted if it contains slip, tyre, tire, wheel or
        /// grip anywhere. DataCorePlugin.GameRawData.Physics.WheelLoad01 passes because of wheel,
        /// and any tyre or tire name also passes IsTyreConditionLikePropertyName.
        /// </summary>
        public static bool IsSlipLikePropertyName(string name)
        {
            // Null, empty and whitespace-only names return false before any other string method
            // runs on them.
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The prefix test ignores case and covers both DataCorePlugin.GameData and
            // DataCorePlugin.GameRawData names. Names under any other prefix are rejected whatever
            // they contain, and every predicate below repeats this check.
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            // Lower-casing with the invariant culture makes the keyword test independent of the
            // current culture, so TyreSlip and tyreslip match alike.
            var value = name.ToLowerInvariant();
            return value.Contains("slip")
                || value.Contains("tyre")
                || value.Contains("tire")
                || value.Contains("wheel")
                || value.Contains("grip");
        }

        /// <summary>
        /// Suspension keywords: susp, suspension, damper, shock, and ride height written as
        /// rideheight or ride_height. Any name containing suspension already matches on susp.
        /// Tire_SusHeight01, spelled with Sus rather than Susp, matches none of them and returns
        /// false.
        /// </summary>
        public static bool IsSuspensionLikePropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            var value = name.ToLowerInvariant();
            return value.Contains("susp")
                || value.Contains("suspension")
                || value.Contains("damper")
                || value.Contains("shock")
                || value.Contains("rideheight")
                || value.Contains("ride_height");
        }

        /// <summary>
        /// Tyre-condition keywords: tyre, tire, pressure, temperature, temp, wear, puncture and
        /// flat. Any tyre or tire name qualifies, including slip or radius names, and temp matches
        /// every name that contains temperature.
        /// </summary>
        public static bool IsTyreConditionLikePropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            var value = name.ToLowerInvariant();
            return value.Contains("tyre")
                || value.Contains("tire")
                || value.Contains("pressure")
                || value.Contains("temperature")
                || value.Contains("temp")
                || value.Contains("wear")
                || value.Contains("puncture")
                || value.Contains("flat");
        }

        /// <summary>
        /// Surface keywords matched as substrings of the lower-cased name.
        /// DataCorePlugin.GameRawData.Physics.SurfaceType01 passes on surface, and terrain catches
        /// the mTerrainName-style paths that SurfaceType builds.
        /// </summary>
        public static bool IsSurfaceLikePropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            var value = name.ToLowerInvariant();
            return value.Contains("surface")
                || value.Contains("terrain")
                || value.Contains("tracksurface")
                || value.Contains("roadsurface")
                || value.Contains("gravel")
                || value.Contains("grass")
                || value.Contains("kerb")
                || value.Contains("curb");
        }

        /// <summary>
        /// Alignment keywords camber and toe. Toe is matched as a plain substring anywhere in the
        /// lower-cased name, and every name containing toeangle or toe_angle already contains toe.
        /// </summary>
        public static bool IsWheelAlignmentLikePropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            var value = name.ToLowerInvariant();
            return value.Contains("camber")
                || value.Contains("toe")
                || value.Contains("toeangle")
                || value.Contains("toe_angle");
        }

        /// <summary>
        /// Fault keywords detached, puncture, flat and damage. All TyreFlat and WheelDetached
        /// candidates pass, as does any DataCorePlugin.Game name containing damage.
        /// </summary>
        public static bool IsWheelFaultLikePropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (!name.StartsWith("DataCorePlugin.Game", StringComparison.OrdinalIgnoreCase)) return false;

            var value = name.ToLowerInvariant();
            return value.Contains("detached")
                || value.Contains("puncture")
                || value.Contains("flat")
                || value.Contains("damage");
        }

        /// <summary>
        /// Two-digit, zero-padded wheel number used as the Id suffix: 1 gives 01 and 4 gives 04.
        /// The invariant culture keeps the digits the same under any current culture, and a value
        /// of 100 or more prints all of its digits, e.g. 123.
        /// </summary>
        private static string Id(int index)
        {
            return index.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps wheel index 1 to 4 onto FL, FR, RL, RR, the same codes Get passes explicitly to the
        /// other builders.
        /// </summary>
        private static string CodeFromIndex(int index)
        {
            switch (index)
            {
                case 1: return "FL";
                case 2: return "FR";
                case 3: return "RL";
                case 4: return "RR";
                // Any other index yields string.Empty, so the concatenation leaves the base name
                // without a wheel suffix rather than throwing.
                default: return string.Empty;
            }
        }

    }
}
