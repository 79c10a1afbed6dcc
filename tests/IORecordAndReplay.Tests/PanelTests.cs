/*
 * Tests the panel view model on its own. It checks the display name and the flags that follow the
 * simulation state, and that the three mode flags exclude each other and raise change
 * notifications. It also checks how new recordings are named and which recording becomes current
 * after a delete.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IORecordAndReplay.Tests
{
    public class PanelTests
    {
        [Fact]
        public void PanelStartsAndFollowsTheSimulation()
        {
            var host = new Host();
            Assert.Equal("IO Record and Replay", host.Panel.DisplayName);

            // Between Run and Reset the panel is expected to report the simulation as running, and
            // after Reset as not running.
            host.Simulation.Run(1);
            Assert.True(host.Panel.IsSimulationRunning);
            host.Simulation.Reset();
            Assert.True(host.Panel.IsSimulationNotRunning);
        }

        [Fact]
        public void ModeButtonsSelectOneModeAndNotify()
        {
            var host = new Host();
            var changed = new List<string>();
            // Collects every property name raised, so the test can check which notifications one
            // mode change sends.
            host.Panel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            host.Panel.SetRecordMode();
            // The array order is Disabled, Record, Replay.
            Assert.Equal(new[] { false, true, false }, new[] { host.Panel.DisabledModeSelected, host.Panel.RecordModeSelected, host.Panel.ReplayModeSelected });
            // Changing the mode must raise all three flags, not only the two whose value changed,
            // so each bound button updates.
            Assert.Contains("DisabledModeSelected", changed);
            Assert.Contains("RecordModeSelected", changed);
            Assert.Contains("ReplayModeSelected", changed);

            host.Panel.SetReplayMode();
            Assert.Equal(new[] { false, false, true }, new[] { host.Panel.DisabledModeSelected, host.Panel.RecordModeSelected, host.Panel.ReplayModeSelected });
            host.Panel.SetDisabledMode();
            Assert.Equal(new[] { true, false, false }, new[] { host.Panel.DisabledModeSelected, host.Panel.RecordModeSelected, host.Panel.ReplayModeSelected });
        }

        [Fact]
        public void NewRecordingGetsAFreeNameAndBecomesCurrent()
        {
            var host = new Host();
            host.Panel.CreateNewRecording();
            host.Panel.CreateNewRecording();
            // Names count from 1, and each new recording becomes current.
            Assert.Equal(new[] { "Recording #1", "Recording #2" }, host.Panel.Recordings.Select(r => r.DisplayName));
            Assert.Same(host.Panel.Recordings[1], host.Panel.CurrentRecording);

            host.Panel.CurrentRecording = host.Panel.Recordings[0];
            // Deleting "Recording #1" frees its number, so the next new recording takes the lowest
            // free number again and is appended after "Recording #2".
            host.Panel.DeleteSelectedRecording();
            host.Panel.CreateNewRecording();
            Assert.Equal(new[] { "Recording #2", "Recording #1" }, host.Panel.Recordings.Select(r => r.DisplayName));
        }

        [Fact]
        public void DeleteMakesTheNextRecordingCurrentAndNoneAfterTheLast()
        {
            var host = new Host();
            host.Panel.CreateNewRecording();
            host.Panel.CreateNewRecording();
            host.Panel.CreateNewRecording();
            var last = host.Panel.CurrentRecording;

            host.Panel.CurrentRecording = host.Panel.Recordings[1];
            // Deleting the middle recording makes the one after it, "Recording #3", current.
            host.Panel.DeleteSelectedRecording();
            Assert.Equal(new[] { "Recording #1", "Recording #3" }, host.Panel.Recordings.Select(r => r.DisplayName));
            Assert.Same(last, host.Panel.CurrentRecording);

            // Deleting the last recording in the list leaves none current, though "Recording #1"
            // remains.
            host.Panel.DeleteSelectedRecording();
            Assert.Null(host.Panel.CurrentRecording);
            Assert.Equal(new[] { "Recording #1" }, host.Panel.Recordings.Select(r => r.DisplayName));
        }
    }
}
