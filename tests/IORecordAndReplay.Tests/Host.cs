/*
 * Builds a host for the panel: a simulation, a world of named variables, a connectivity core and a
 * console that collects messages, with the panel view model resolved from a MEF container over the
 * IORecordAndReplay assembly. Tests call AddServer to expose world variables through a server's
 * variable group. They call Record, which adds any missing server, creates a recording, selects
 * Record mode and runs the simulation with scheduled writes. Values flattens a recording into
 * (time, name, value) tuples so tests can compare recordings by content.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using VisualComponents.Connectivity.Core;
using VisualComponents.Connectivity.Shared;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace IORecordAndReplay.Tests
{
    /// <summary>
    /// The stand-in host with the panel composed through MEF, as Visual Components composes it.
    /// </summary>
    class Host
    {
        public readonly Simulation Simulation = new Simulation();
        public readonly SimWorld World = new SimWorld();
        public readonly ConnectivityCore Connectivity = new ConnectivityCore();
        public readonly TestConsole Console = new TestConsole();
        public readonly Application Application;
        public readonly MainPanelViewModel Panel;

        public Host()
        {
            // Application must exist before composition because it is exported into the container
            // below.
            Application = new Application(Simulation, World);
            // The three ComposeExportedValue calls supply the imports the panel needs, so they
            // must come before GetExportedValue resolves it.
            var container = new CompositionContainer(PluginCatalog.Create(Assembly.Load("IORecordAndReplay")));
            container.ComposeExportedValue<IApplication>(Application);
            container.ComposeExportedValue<IConsoleViewModel>(Console);
            container.ComposeExportedValue<IConnectivityCore>(Connectivity);
            // MEF's GetExportedValue throws unless exactly one IDockableScreen export exists, and
            // the cast expects that export to be the panel.
            Panel = (MainPanelViewModel)container.GetExportedValue<IDockableScreen>();
        }

        /// <summary>Adds a server with one variable group whose items are new variables of the world.</summary>
        public void AddServer(bool connected, bool enabled, VariableGroupDataDirection direction, params string[] variables)
        {
            var group = new VariableGroup { Enabled = enabled, DataFlowDirection = direction };
            foreach (var name in variables)
            {
                // The name is put into the world first, so the created variable binds to an
                // existing entry and Record's HasVariable check later treats the name as already
                // served.
                World.SetValue(name, 0);
                var info = new SimulationVariableInfo { Name = name };
                group.GroupItems.Add(new VariableGroupItem { SimulationVariable = SimulationVariable.Create(World, info, false) });
            }
            // Each call adds its own plugin with a single server, so servers with different
            // Connected, Enabled and direction settings can coexist in one host.
            var server = new Server { Connected = connected };
            server.VariableGroups.Add(group);
            var plugin = new ConnectionPlugin();
            plugin.Servers.Add(server);
            Connectivity.ConnectionPlugins.Add(plugin);
        }

        /// <summary>Runs the simulation while a server writes each value into the world at its time, then resets it.</summary>
        public void RunWithServerWrites(params (double Time, string Variable, object Value)[] writes)
        {
            foreach (var write in writes)
            {
                // Each callback captures its own loop variable, so every write sets its own
                // variable and value at its own time.
                Simulation.ScheduleCallback(write.Time, SimEventSchedulingOrder.EarliestFirst, t => World.SetValue(write.Variable, write.Value));
            }
            // Runs one time unit past the latest write so the last callback fires; writes at 1 and
            // 2 run to 3. Max throws on an empty array, so at least one write is required.
            Simulation.Run(writes.Max(w => w.Time) + 1);
            Simulation.Reset();
        }

        /// <summary>Each recorded value with its simulation time and its variable's name.</summary>
        public static (double Time, string Variable, object Value)[] Values(IORecording recording) =>
            recording.RecordedValues.Select(v => (v.SimulationTime, recording.RecordedVariables[v.SimulationVariableIndex].Name, v.Value)).ToArray();

        /// <summary>
        /// Records a new recording while the servers write the values; a new connected server serves the variables that the world doesn't have yet.
        /// </summary>
        public IORecording Record(params (double Time, string Variable, object Value)[] writes)
        {
            // Only names the world lacks get a new connected, enabled input server; Distinct keeps
            // a repeated name from becoming two items. A name already added through AddServer
            // keeps that server's settings, which then decide whether it is recorded.
            AddServer(true, true, VariableGroupDataDirection.SimulationInput, writes.Select(w => w.Variable).Where(v => !World.HasVariable(v)).Distinct().ToArray());
            // The recording is created and Record mode selected before the run, so the scheduled
            // writes land in it; CurrentRecording is that new recording.
            Panel.CreateNewRecording();
            Panel.SetRecordMode();
            RunWithServerWrites(writes);
            return Panel.CurrentRecording;
        }
    }

    /// <summary>
    /// Keeps every message in order so tests can check Count and Last().
    /// </summary>
    class TestConsole : List<string>, IConsoleViewModel
    {
        public void AppendMessage(string message) => Add(message);
    }
}
