/*
 * Tests how recordings travel with the layout. Saving should give one persistent item holding only
 * the recordings marked for saving, or no item at all. Loading should restore the recordings, also
 * read the older XML form and report an unreadable configuration to the console. Closing should
 * clear them. Each test builds its own Host and uses Record to make real recordings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;
using Xunit;

namespace IORecordAndReplay.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void SaveStoresTheMarkedRecordingsInTheLayoutItemUntilTheSaveIsDone()
        {
            var host = new Host();
            host.Record((1, "Speed", 1));
            // The second recording is unmarked, so only "Recording #1" is expected back after the
            // reload.
            host.Record((1, "Speed", 2)).SaveInLayoutFile = false;

            var item = Assert.Single(host.Application.SaveLayout());
            Assert.Equal("IORecordAndReplayConfiguration", item.Name);
            Assert.True(item.IsPersistent);
            // The item must be gone from the world's layout items once SaveLayout returns.
            Assert.Empty(host.World.LayoutItems);

            // Closing first keeps the loaded recordings from being added to the ones still
            // present.
            host.Application.CloseLayout();
            host.Application.LoadLayout(new[] { item });
            Assert.Equal(new[] { "Recording #1" }, host.Panel.Recordings.Select(r => r.DisplayName));
        }

        [Fact]
        public void SavingWithNothingToSaveLeavesNoLayoutItem()
        {
            var host = new Host();
            // With the first recording unmarked and the second created but never run, nothing
            // qualifies for saving.
            host.Record((1, "Speed", 1)).SaveInLayoutFile = false;
            host.Panel.CreateNewRecording();

            Assert.Empty(host.Application.SaveLayout());
            Assert.Empty(host.World.LayoutItems);
        }

        [Fact]
        public void LoadBringsBackTheRecordingsWithTheirVariablesTimesAndValues()
        {
            var host = new Host();
            // The four values are a bool, an int, a double and a string, so the check covers each
            // type surviving the round trip.
            var recorded = Host.Values(host.Record((1, "Blocked", true), (1, "Count", 7), (2, "Speed", 2.5), (3, "Program", "Pick")));
            var savedLayout = host.Application.SaveLayout();
            host.Application.CloseLayout();
            // Record mode is selected before loading so the test can check that loading switches
            // the panel back to Disabled mode.
            host.Panel.SetRecordMode();

            host.Application.LoadLayout(savedLayout);
            var loaded = Assert.Single(host.Panel.Recordings);
            Assert.Same(loaded, host.Panel.CurrentRecording);
            Assert.Equal(recorded, Host.Values(loaded));
            Assert.True(host.Panel.DisabledModeSelected);
            Assert.Empty(host.World.LayoutItems);
        }

        [Fact]
        public void LoadReadsTheXmlFormOfEarlierVersionsAndReportsAConfigurationItCannotRead()
        {
            var host = new Host();
            var recording = host.Record((1, "Speed", 0.5));
            var item = Assert.Single(host.Application.SaveLayout());
            // The configuration property is overwritten with the XML form to check that loading
            // still reads it.
            var configuration = item.GetProperty("Configuration");
            configuration.Value = SerializedConfiguration.SerializeToXml(new SerializedConfiguration { Recordings = new List<IORecording> { recording } });
            host.Application.CloseLayout();

            host.Application.LoadLayout(new[] { item });
            Assert.Equal(Host.Values(recording), Host.Values(Assert.Single(host.Panel.Recordings)));

            host.Application.CloseLayout();
            // These bytes are valid Base64 but readable in neither form, so loading must fail.
            configuration.Value = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            host.Application.LoadLayout(new[] { item });
            Assert.Empty(host.Panel.Recordings);
            // A failed load leaves no recordings and writes the error to the console instead.
            Assert.Equal("IO recorder: Error: Layout contained IO recorder configuration but loading it failed.", host.Console.Last());
        }

        [Fact]
        public void LoadingALayoutWithoutTheItemChangesNothing()
        {
            var host = new Host();
            host.Panel.CreateNewRecording();
            host.Panel.SetRecordMode();

            // A layout without the configuration item must keep both the existing recording and
            // the selected mode.
            host.Application.LoadLayout(new List<LayoutPropertyList>());
            Assert.Single(host.Panel.Recordings);
            Assert.True(host.Panel.RecordModeSelected);
        }

        [Fact]
        public void CloseClearsTheRecordings()
        {
            var host = new Host();
            host.Panel.CreateNewRecording();
            // Closing must also clear the current recording, not just the list.
            host.Application.CloseLayout();

            Assert.Empty(host.Panel.Recordings);
            Assert.Null(host.Panel.CurrentRecording);
        }

        [Fact]
        public void XmlFormReadsBackWhatItWrote()
        {
            var host = new Host();
            var recording = host.Record((1, "Blocked", true), (2, "Program", "Pick"));

            // Round-trips through the XML form directly, without the layout, and checks that the
            // display name survives as well as the values.
            var xml = SerializedConfiguration.SerializeToXml(new SerializedConfiguration { Recordings = new List<IORecording> { recording } });
            var loaded = Assert.Single(SerializedConfiguration.DeserializeFromXML(xml).Recordings);
            Assert.Equal("Recording #1", loaded.DisplayName);
            Assert.Equal(Host.Values(recording), Host.Values(loaded));
        }
    }
}
