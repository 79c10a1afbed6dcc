/*
 * Tests recording and replay through the panel. Values must be recorded only from enabled
 * server-to-simulation groups of connected servers, and only in Record mode with a current
 * recording. Replay must write each value back at its time, skip variables the world no longer has
 * and stop on Reset. Each test builds a Host, records with Record, then drives the simulation
 * directly.
 */
using System.Linq;
using VisualComponents.Connectivity.Shared;
using Xunit;

namespace IORecordAndReplay.Tests
{
    public class RecordReplayTests
    {
        [Fact]
        public void RecordsEachChangeWithItsSimulationTime()
        {
            var host = new Host();
            // Two writes share time 2, so the expected tuples check that their order is kept,
            // including a double written as 0.0.
            var recording = host.Record((1, "Speed", 0.5), (2, "Blocked", true), (2, "Speed", 0.0));

            Assert.Equal(new (double, string, object)[] { (1, "Speed", 0.5), (2, "Blocked", true), (2, "Speed", 0.0) }, Host.Values(recording));
            Assert.True(host.Application.IsLayoutModified);
            // The duration 0:00:02 matches the last value's time, 2, counted from the start at 0.
            Assert.Equal("IO recorder: Recorded 3 values with duration 0:00:02 to 'Recording #1'.", host.Console.Last());
        }

        [Fact]
        public void OnlyEnabledServerToSimulationGroupsOfConnectedServersAreRecorded()
        {
            var host = new Host();
            // Each added server lacks one condition: a disabled group, the simulation-output
            // direction, or no connection. Record then adds a qualifying server only for "Speed",
            // since the world already has the other three names.
            host.AddServer(true, false, VariableGroupDataDirection.SimulationInput, "DisabledGroup");
            host.AddServer(true, true, VariableGroupDataDirection.SimulationOutput, "Output");
            host.AddServer(false, true, VariableGroupDataDirection.SimulationInput, "NotConnected");
            var recording = host.Record((1, "Speed", 1), (1, "DisabledGroup", 1), (1, "Output", 1), (1, "NotConnected", 1));

            Assert.Equal(new (double, string, object)[] { (1, "Speed", 1) }, Host.Values(recording));
        }

        [Fact]
        public void DisabledModeOrNoCurrentRecordingRecordsNothing()
        {
            var host = new Host();
            host.AddServer(true, true, VariableGroupDataDirection.SimulationInput, "Speed");
            host.Panel.CreateNewRecording();
            host.RunWithServerWrites((1, "Speed", 1));
            // The recording is current but the mode is still Disabled, so the run must leave it
            // empty.
            Assert.True(host.Panel.CurrentRecording.IsEmpty);

            host.Panel.SetRecordMode();
            // Record mode is on but deleting the only recording leaves none current, so recording
            // must not start.
            host.Panel.DeleteSelectedRecording();
            host.RunWithServerWrites((1, "Speed", 2));
            Assert.DoesNotContain(host.Console, m => m.Contains("Starting to record"));
        }

        [Fact]
        public void ReplayWritesTheValuesAtTheirTimes()
        {
            var host = new Host();
            host.Record((1, "Speed", 0.5), (2, "Speed", 0.0));
            // A value unlike any recorded one shows whether replay has written yet.
            host.World.SetValue("Speed", 9.0);
            host.Panel.SetReplayMode();

            // Running to 1.5 passes the value at time 1 but not the one at time 2.
            host.Simulation.Run(1.5);
            Assert.Equal(0.5, host.World.GetValue("Speed"));
            // A second Run without Reset continues past time 2, so the last value is written and
            // the end message follows.
            host.Simulation.Run(1);
            Assert.Equal(0.0, host.World.GetValue("Speed"));
            Assert.Equal("IO recorder: Replay reached the end of recorded values.", host.Console.Last());
        }

        [Fact]
        public void ReplaySkipsAndWarnsAboutVariablesTheLayoutNoLongerHas()
        {
            var host = new Host();
            host.Record((1, "Speed", 0.5), (1, "Removed", 1));
            // The variable is removed between recording and replay, so replay must skip it with a
            // warning.
            host.World.RemoveVariable("Removed");
            host.Panel.SetReplayMode();
            host.Simulation.Run(2);

            Assert.Contains("IO recorder: Warning: Recorded simulation variable 'Removed' doesn't exist anymore.", host.Console);
            Assert.Equal(0.5, host.World.GetValue("Speed"));
            // Replay must not recreate the removed variable.
            Assert.False(host.World.HasVariable("Removed"));
        }

        [Fact]
        public void ResetStopsTheReplay()
        {
            var host = new Host();
            host.Record((1, "Speed", 0.5), (2, "Speed", 0.0));
            host.Panel.SetReplayMode();
            host.Simulation.Run(1.5);
            host.Simulation.Reset();

            // After Reset, a run in Disabled mode to time 3 must not write the value recorded at
            // time 2, so 0.5 stays.
            host.Panel.SetDisabledMode();
            host.Simulation.Run(3);
            Assert.Equal(0.5, host.World.GetValue("Speed"));
            host.Simulation.Reset();

            // A new run in Replay mode replays from the start again.
            host.World.SetValue("Speed", 9.0);
            host.Panel.SetReplayMode();
            host.Simulation.Run(1.5);
            Assert.Equal(0.5, host.World.GetValue("Speed"));
        }

        [Fact]
        public void ReplayStartedAgainWhileItsCallbackIsPendingWritesEachValueAtItsTime()
        {
            var host = new Host();
            var recording = host.Record((1, "Speed", 0.5), (2, "Speed", 0.0));
            host.Panel.SetDisabledMode();
            // The panel is in Disabled mode, so only this separate replayer writes values.
            var replayer = new IOReplayer(host.Application);
            replayer.StartReplay(recording);
            // Stopping at 0.5 leaves the callback for time 1 pending when replay starts again.
            host.Simulation.Run(0.5);
            replayer.StopReplay();
            replayer.StartReplay(recording);

            host.Simulation.Run(1);
            // At 1.5 only the first value may be written; 0.0 would mean the pending and the new
            // callback both advanced the replay.
            Assert.Equal(0.5, host.World.GetValue("Speed"));
        }

        [Fact]
        public void OutputMessagesGoToTheConsoleUnlessDisabled()
        {
            var host = new Host();
            host.Record((1, "Speed", 1));
            // One recording pass is expected to write three messages, all with the "IO recorder: "
            // prefix.
            Assert.Equal(3, host.Console.Count);
            Assert.All(host.Console, m => Assert.StartsWith("IO recorder: ", m));

            host.Panel.OutputMessagesEnabled = false;
            // Record mode and the current recording are still set, so this run would write
            // messages unless output is disabled.
            host.RunWithServerWrites((1, "Speed", 2));
            Assert.Equal(3, host.Console.Count);
        }
    }
}
