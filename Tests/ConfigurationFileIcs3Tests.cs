/*
 * Tests ConfigurationFileIcs3 against a small ICS3 configuration written to a new temporary file.
 * xUnit builds a new instance for every test, so each test gets its own file and its own copy
 * path, and Dispose removes both. The tests cover four things: a write and re-read keeps every
 * entry, entries inherit missing x, y and bitmask from their parent, a linked entry changes only
 * its masked bits in its target, and the code chooses which entries it writes and which it reads.
 */
using System;
using System.IO;
using System.Linq;
using MiriRio;
using Xunit;

namespace Tests
{
    public class ConfigurationFileIcs3Tests : IDisposable
    {
        /// <summary>
        /// Each element covers one case that a test below checks. UserWeight has no x, y or bitmask
        /// of its own, and Own does. Beeper has totargetlabel="options", which points it at Options
        /// through targetlabel. Battery is live. The history entry lies under info, and ActMax lies
        /// inside a Node. BrakeRelease is a combo with two options.
        /// </summary>
        private const string Xml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<ics label=""Test"">
  <info label=""Information"">
    <history label=""History"" x=""0"" y=""1"">
      <entry label=""1"" id=""68"">01-01-24 user@computer       001</entry>
    </history>
  </info>
  <Settings label=""Settings"" x=""2"" y=""3"" bitmask=""255"">
    <UserWeight label=""User weight"" id=""25"" min=""40"" max=""160"" unit="" kg"">90</UserWeight>
    <Own label=""Own"" id=""26"" x=""5"" y=""6"" bitmask=""15"">7</Own>
    <BrakeRelease label=""Brake release"" id=""79"" type=""combo"">1<option label=""Off"">0</option><option label=""On"">1</option></BrakeRelease>
    <Options label=""Options"" id=""78"" targetlabel=""options"" bitmask=""65535"">245</Options>
    <Beeper label=""Beeper"" totargetlabel=""options"" bitmask=""12"" scale=""0.25"" />
    <Battery label=""Battery"" id=""76"" live=""1"">0</Battery>
  </Settings>
  <WheelchairDefinition label=""Wheelchair definition"">
    <Function label=""Master"" systemid=""0"">
      <Node label=""Master"" index=""1"" nodetypeid=""5"" firmwarerevision=""3400"" modelrevision=""12"" uirevision=""7"" />
    </Function>
    <Function label=""Tilt"" systemid=""1"">
      <Node label=""Tilt"" nodetypeid=""2"">
        <ActMax id=""30"">450</ActMax>
      </Node>
    </Function>
  </WheelchairDefinition>
</ics>";

        /// <summary>
        /// GUID names keep tests that run at the same time from sharing a file. The copy exists
        /// only after a test calls WriteEntries.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".icscfg");
        private readonly string _copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".icscfg");

        public ConfigurationFileIcs3Tests()
        {
            File.WriteAllText(_path, Xml);
        }

        public void Dispose()
        {
            File.Delete(_path);
            // File.Delete does not throw for a missing file, so tests that never write the copy
            // still clean up.
            File.Delete(_copy);
        }

        [Fact]
        public void FileWrittenBackKeepsItsValues()
        {
            var file = new ConfigurationFileIcs3(_path, true, false);
            file.GetEntry("ics", "Settings", "UserWeight").Value = "95";
            file.WriteEntries(_copy);

            var copy = new ConfigurationFileIcs3(_copy, true, false);
            // Each entry is flattened into one string of its level path, value, attributes and
            // combo options. Assert.Equal then compares both sequences item by item in order, so a
            // lost, changed or reordered entry fails the test.
            Assert.Equal(file.AllEntries.Select(e => e.LevelString + "=" + e.Value + string.Join(";", e.Attributes) + string.Join(";", e.ComboOptions)),
                         copy.AllEntries.Select(e => e.LevelString + "=" + e.Value + string.Join(";", e.Attributes) + string.Join(";", e.ComboOptions)));
            Assert.Equal("95", copy.GetEntry("ics", "Settings", "UserWeight").Value);
            Assert.Equal(2, copy.GetEntry("ics", "Settings", "BrakeRelease").ComboOptions.Count);
            // These values come from the attributes of the Master node, so Node attributes also
            // survive the write.
            Assert.Equal(3400, copy.Type.FirmwareRevision);
            Assert.Equal(12u, copy.WheelchairDefinition.Model);
        }

        [Fact]
        public void EntryWithoutXYBitmaskTakesItsParents()
        {
            var file = new ConfigurationFileIcs3(_path, true, false);
            var inherited = file.GetEntry("ics", "Settings", "UserWeight");
            var own = file.GetEntry("ics", "Settings", "Own");

            // UserWeight has no position or mask, so it takes Settings' 2, 3 and 255. Own keeps
            // its own 5, 6 and 15.
            Assert.Equal(new[] { 2, 3, 255 }, new[] { inherited.X, inherited.Y, inherited.Bitmask });
            Assert.Equal(new[] { 5, 6, 15 }, new[] { own.X, own.Y, own.Bitmask });
        }

        [Fact]
        public void LinkedEntryWritesOnlyItsMaskedBitsIntoItsTarget()
        {
            var file = new ConfigurationFileIcs3(_path, true, false);
            var beeper = file.GetEntry("ics", "Settings", "Beeper");

            // 245 = 0xF5: bits 2-3 hold 0b01, shown as 4 * 0.25 = 1.
            Assert.Equal("1", beeper.DisplayedValue);
            // Going the other way, the new displayed value is divided by the scale and shifted
            // into the mask before it is stored in Options.
            beeper.DisplayedValue = "2";
            file.WriteEntries(_copy);

            var copy = new ConfigurationFileIcs3(_copy, true, false);
            // 2 / 0.25 = 8 = 0b1000 replaces bits 2-3 only: 0xF5 becomes 0xF9.
            Assert.Equal("249", copy.GetEntry("ics", "Settings", "Options").Value);
            // The linked entry keeps no value of its own. Its displayed value is rebuilt from the
            // target after the re-read.
            Assert.Equal("2", copy.GetEntry("ics", "Settings", "Beeper").DisplayedValue);
            Assert.Equal(string.Empty, copy.GetEntry("ics", "Settings", "Beeper").Value);
        }

        [Fact]
        public void OnlyPlainSettingsAreWrittenAndLiveOnesAreRead()
        {
            var file = new ConfigurationFileIcs3(_path, true, false);

            // The linked entry, the history line and what lies inside a Node are left out; the
            // live value is read but never written.
            Assert.Equal(new[] { "UserWeight", "Own", "BrakeRelease", "Options" }, file.SettingsToWriteEntries.Select(e => e.Name));
            Assert.Equal(new[] { "UserWeight", "Own", "BrakeRelease", "Options", "Battery" }, file.SettingsToReadEntries.Select(e => e.Name));
            // The only history line gets index 0, although its label is 1.
            Assert.Equal(0, file.HistoryEntries.Single().Index);
        }
    }
}
