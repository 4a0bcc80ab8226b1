/*
 * Exercises the licensing store, the rig zone catalog, the test-pulse path from bridge to pulse
 * bus, the pulse output manifest and shape curve, and the telemetry candidate catalog. The license
 * test reads and writes the real entitlement files on this machine. It snapshots them first and
 * puts them back afterwards. The pulse bus tests sleep on the calling thread, so their results
 * depend on real time passing between queueing a pulse and reading its output.
 */
using System;
using System.IO;
using System.Linq;
using EVLEREN.Core.Licensing;
using EVLEREN.Core.Setup;
using EVLEREN.Core.Telemetry;
using Xunit;

namespace EVLEREN.Core.Tests
{
    public class LicenseAndSetupTests
    {
        /// <summary>
        /// Both locations the store may use. The order matters because the restore loop pairs each
        /// path with the snapshot taken at the same index.
        /// </summary>
        private static readonly string[] StorePaths =
        {
            LicenseEntitlementStore.PreferredPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsaDex", "EVLEREN", "license-entitlement-v1.dat"),
        };

        [Fact]
        public void StoreKeepsAnExpiredResultUnlicensedAndRefusesAnEditedFile()
        {
            // Snapshot each file, or null where it is absent, so the finally block can return the
            // machine to exactly this state even if an assertion throws.
            byte[][] kept = StorePaths.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
            try
            {
                foreach (string path in StorePaths.Where(File.Exists))
                    File.Delete(path);
                // With both files gone, Load must report that no entitlement exists rather than
                // fail.
                Assert.StartsWith("No shared entitlement found.", LicenseEntitlementStore.Load().StatusText);

                // Saves an unlicensed result whose expiry lies one day in the past. The store must
                // accept it, and the loaded copy must stay unlicensed, keep its status text and
                // grant no feature.
                Assert.True(LicenseEntitlementStore.SaveFromPlugin(false, "Free", "Expired", "EVLEREN", "Std", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow));
                LicenseEntitlement loaded = LicenseEntitlementStore.Load();
                Assert.False(loaded.IsCurrentlyLicensed);
                Assert.Equal("Expired", loaded.StatusText);
                Assert.False(loaded.HasFeature(LicenseFeature.RoutingDesigner));

                // Flips the |False| markers on the second line of whichever file was written to
                // |True|, as a hand edit would. Load must then refuse the file rather than honour
                // the flag, so IsLicensed stays false. This needs the stored file to have at least
                // two lines.
                string stored = StorePaths.First(File.Exists);
                string[] lines = File.ReadAllLines(stored);
                lines[1] = lines[1].Replace("|False|", "|True|");
                File.WriteAllLines(stored, lines);
                LicenseEntitlement edited = LicenseEntitlementStore.Load();
                Assert.False(edited.IsLicensed);
                Assert.False(edited.HasFeature(LicenseFeature.RoutingDesigner));
            }
            finally
            {
                // Writes back each snapshot, and deletes any file this test created where none
                // existed before.
                for (int i = 0; i < StorePaths.Length; i++)
                {
                    if (kept[i] != null)
                        File.WriteAllBytes(StorePaths[i], kept[i]);
                    else if (File.Exists(StorePaths[i]))
                        File.Delete(StorePaths[i]);
                }
            }
        }

        [Fact]
        public void ZoneCatalogDescribesGroupsAndNames()
        {
            // Pins the catalog at 25 zone ids, so adding or removing a zone means updating this
            // count.
            Assert.Equal(25, RigSetupZoneCatalog.GetAllZoneIds().Count());
            // Lookup ignores case, yet the descriptor carries the canonical casing, its two child
            // zones in order and a route key of RigZone: plus the id.
            Assert.True(RigSetupZoneCatalog.TryGetDescriptor("seatbottom.side.left", out var group));
            Assert.True(group.IsGroup);
            Assert.Equal("SeatBottom.Side.Left", group.ZoneId);
            Assert.Equal(new[] { "SeatBottom.FL", "SeatBottom.RL" }, group.Children);
            Assert.Equal("RigZone:SeatBottom.Side.Left", group.RouteKey);
            // Display and group text are derived from a single child id: SeatBottom.FL reads as
            // Seat bottom FL and names its parent group together with both corners.
            Assert.Equal("Seat bottom FL", RigSetupZoneCatalog.BuildDisplayName("SeatBottom.FL"));
            Assert.Equal("Group: SeatBottom.Side.Left → FL + RL", RigSetupZoneCatalog.BuildParentGroupText("SeatBottom.FL"));
            Assert.Equal("Pedals", RigSetupZoneCatalog.InferFamily("BrakePedal"));
            Assert.False(RigSetupZoneCatalog.IsKnownZoneId("foo"));
        }

        [Fact]
        public void BridgeAcceptsAZoneRequestAndTheBusPlaysIt()
        {
            var bridge = new RigTestPulseBridge();
            // A null request is refused through the result rather than by throwing.
            Assert.False(bridge.Submit(null).Accepted);

            RigSetupZoneCatalog.TryGetDescriptor("SeatBottom.Side.Left", out var group);
            var request = new RigTestPulseRequest(group, "Rig", null);
            // With null as the third argument the request reports PluginUI as its requester, and a
            // group request targets the group's children.
            Assert.Equal("PluginUI", request.Requester);
            Assert.Equal(new[] { "SeatBottom.FL", "SeatBottom.RL" }, request.TargetZoneIds);
            RigTestPulseBridgeResult result = bridge.Submit(request);
            Assert.True(result.Accepted);
            // Request ids are RigPulse, a 14-digit stamp and a three-digit counter; the first
            // submission on a fresh bridge gets 001.
            Assert.Matches(@"^RigPulse-\d{14}-001$", result.RequestId);

            var bus = new RigSetupPulseBus();
            Assert.Equal("Pulse bus: active", bus.Queue(request, result.RequestId));
            RigSetupPulseSnapshot snapshot = bus.GetSnapshot();
            // The snapshot lists the children plus the group id itself, sorted and comma-joined,
            // so one two-child group gives three targets.
            Assert.Equal("SeatBottom.FL,SeatBottom.RL,SeatBottom.Side.Left", snapshot.TargetsCsv);
            Assert.Equal(3, snapshot.TargetCount);
            // After 100 ms the targeted corner carries output while an untargeted zone stays at
            // zero.
            System.Threading.Thread.Sleep(100);
            Assert.True(bus.GetZoneOutput("SeatBottom.FL") > 0);
            Assert.Equal(0.0, bus.GetZoneOutput("BrakePedal"));
            Assert.Equal("Pulse bus rejected: no RigZone", bus.Queue(null, "x"));

            // Whitespace around the zone id is trimmed, and the route key is built from the
            // trimmed id.
            var trimmed = new RigTestPulseRequest(null, " BrakePedal ", "", "", "", false, null, "", "");
            Assert.Equal("BrakePedal", trimmed.ZoneId);
            Assert.Equal("RigZone:BrakePedal", trimmed.RouteKey);
        }

        [Fact]
        public void ShortPulseCompletesAndKeepsItsTargets()
        {
            // A 50 ms pulse followed by a 120 ms sleep gives the bus time to finish. Once
            // complete, the envelope and active target count are zero, yet the snapshot still
            // names the zone it played.
            var bus = new RigSetupPulseBus { DurationSeconds = 0.05 };
            RigSetupZoneCatalog.TryGetDescriptor("BrakePedal", out var pedal);
            bus.Queue(new RigTestPulseRequest(pedal, "Rig", "Test"), "id-1");
            System.Threading.Thread.Sleep(120);
            RigSetupPulseSnapshot snapshot = bus.GetSnapshot();
            Assert.Equal("Completed", snapshot.Status);
            Assert.Equal(0.0, bus.GetEnvelope());
            Assert.Equal(0, bus.GetActiveTargetCount());
            Assert.Equal("BrakePedal", snapshot.TargetsCsv);
        }

        [Fact]
        public void ManifestNamesZoneProperties()
        {
            // 42 output lanes are expected. Each zone property name is EVLEREN.SetupPulse.
            // followed by the zone id, and a group preview expands to its children's properties.
            Assert.Equal(42, RigSetupPulseOutputManifest.GetAllLanes().Count());
            Assert.Equal("EVLEREN.SetupPulse.BrakePedal", RigSetupPulseOutputManifest.BuildZoneExportPropertyName("BrakePedal"));
            Assert.Equal("Properties: EVLEREN.SetupPulse.SeatBottom.FL + EVLEREN.SetupPulse.SeatBottom.RL",
                RigSetupPulseOutputManifest.BuildRoutingPreview("SeatBottom.Side.Left", null, true));
            // Targets are trimmed, the unknown foo is dropped, and the second SeatBottom.FL,
            // differing only in case, is merged, leaving one property.
            Assert.Equal("EVLEREN.SetupPulse.SeatBottom.FL", RigSetupPulseOutputManifest.BuildTargetPropertiesCsv("SeatBottom.FL, foo ,seatbottom.fl"));
        }

        [Fact]
        public void PulseShapeRisesHoldsAndDecays()
        {
            // The curve takes a normalised time and reaches half strength at 0.04, full at 0.2, a
            // quarter at 0.7 and zero at 1.0, checked to six decimals.
            Assert.Equal(0.5, RigSetupPulseShape.Evaluate(0.04), 6);
            Assert.Equal(1.0, RigSetupPulseShape.Evaluate(0.2), 6);
            Assert.Equal(0.25, RigSetupPulseShape.Evaluate(0.7), 6);
            Assert.Equal(0.0, RigSetupPulseShape.Evaluate(1.0), 6);
        }

        [Fact]
        public void CatalogListsCandidatePathsPerSignal()
        {
            // Only the first candidate path for each signal is pinned here. An undefined signal
            // value yields an empty list rather than an error.
            Assert.Equal("DataCorePlugin.GameRawData.Physics.WheelLoad01", TelemetryCandidateCatalog.Get(TelemetrySignalId.WheelLoadFL)[0]);
            Assert.Equal("DataCorePlugin.GameData.SpeedKmh", TelemetryCandidateCatalog.Get(TelemetrySignalId.VehicleSpeedKmh)[0]);
            Assert.Empty(TelemetryCandidateCatalog.Get((TelemetrySignalId)999));
            // The word slip alone is not enough: a slip-named property under another plugin prefix
            // is not matched.
            Assert.True(TelemetryCandidateCatalog.IsSlipLikePropertyName("DataCorePlugin.GameRawData.Physics.WheelSlip01"));
            Assert.False(TelemetryCandidateCatalog.IsSlipLikePropertyName("ViperDataPlugin.x.slip"));
        }
    }
}
