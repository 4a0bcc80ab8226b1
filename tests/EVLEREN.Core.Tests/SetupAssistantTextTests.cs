/*
 * Checks the text helpers used during setup: the mapping CSV line parser and zone id normaliser,
 * and the parsers that read channel map entries and effect names from a profile's text.
 */
using EVLEREN.Core.Setup;
using Xunit;

namespace EVLEREN.Core.Tests
{
    public class SetupAssistantTextTests
    {
        [Fact]
        public void MappingCsvLinesSplitOnCommasOutsideQuotes()
        {
            // Quoted fields keep their commas, a doubled quote inside quotes becomes one quote, a
            // trailing comma adds an empty field, and null yields one empty field.
            Assert.Equal(new[] { "2024", "Dev, A", "Ch 3", "BackRest.Top.Left", "" }, RigSetupMappingCsv.ParseCsvLine("2024,\"Dev, A\",Ch 3,BackRest.Top.Left,"));
            Assert.Equal(new[] { "say \"hi\"" }, RigSetupMappingCsv.ParseCsvLine("\"say \"\"hi\"\"\""));
            Assert.Equal(new[] { "" }, RigSetupMappingCsv.ParseCsvLine(null));
        }

        [Fact]
        public void ZoneIdsAreRecasedAsTheMappingCsvWritesThem()
        {
            // Known zone ids are trimmed and recased to their canonical form. Unknown ids stay as
            // given, and blank input becomes empty.
            Assert.Equal("BackRest.Top.Left", RigSetupMappingCsv.NormalizeZoneId(" backrest.Top.Left "));
            Assert.Equal("4Corner.FL", RigSetupMappingCsv.NormalizeZoneId("4corner.fl"));
            Assert.Equal("BrakePedal", RigSetupMappingCsv.NormalizeZoneId("brakepedal"));
            Assert.Equal("SomethingElse", RigSetupMappingCsv.NormalizeZoneId("SomethingElse"));
            Assert.Equal(string.Empty, RigSetupMappingCsv.NormalizeZoneId("  "));
        }

        [Fact]
        public void MapsStoreEntriesNeedAnIndexAndKeepTheirLevel()
        {
            // Entries are split on | and fields on ;. An entry with a non-numeric index is
            // dropped, an unreadable level becomes 0, and 3;0 is also left out, so only indices 0
            // and 2 survive.
            var entries = SimHubProfileText.ParseSimHubMapsStore("0;1;80;front|x;1;50|2;true;abc|3;0");
            Assert.Equal(2, entries.Count);
            Assert.True(entries[0].Enabled);
            Assert.Equal(80, entries[0].Level);
            Assert.Equal("front", entries[0].Label);
            Assert.Equal(2, entries[1].ChannelIndex);
            Assert.Equal(0, entries[1].Level);
            Assert.Empty(SimHubProfileText.ParseSimHubMapsStore(" "));
        }

        [Fact]
        public void EffectNamesAreMadeReadableAndSetupPulsesIgnored()
        {
            // Effect names lose their long prefix and are split at capitals, underscores become
            // spaces, and an empty spatialization reads Default. An effect is ignored when either
            // its key or its display name marks it as a setup or test pulse.
            Assert.Equal("Engine Rpm", SimHubProfileText.HumanizeSimHubEffectName("ShakeItBassShakerEngineRpm"));
            Assert.Equal("Front Left", SimHubProfileText.HumanizeSimHubSpatialization("Front_Left"));
            Assert.Equal("Default", SimHubProfileText.HumanizeSimHubSpatialization(""));
            Assert.True(SimHubProfileText.IsIgnoredSimHubProfileEffect("x", "EVLEREN Setup Pulse"));
            Assert.True(SimHubProfileText.IsIgnoredSimHubProfileEffect("TestPulseFL", "y"));
            Assert.False(SimHubProfileText.IsIgnoredSimHubProfileEffect("RoadFeel", "Road Feel"));
        }
    }
}
