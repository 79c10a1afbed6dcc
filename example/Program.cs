// Does the host's part that Visual Components plays: builds the stand-in host of stubs/ with one connected
// server, composes the IO Record and Replay panel through MEF, and plays one session with it.
using System;
using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using VisualComponents.Connectivity.Core;
using VisualComponents.Connectivity.Shared;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace IORecordAndReplay.Example
{
    static class Program
    {
        static void Main()
        {
            var simulation = new Simulation();
            var world = new SimWorld();
            var application = new Application(simulation, world);
            // The variables must exist in the world before SimulationVariable.Create runs below,
            // or Create gives an InvalidSimulationVariable. The values set here are the ones each
            // variable caches when it is created.
            world.SetValue("Conveyor::Speed", 0.0);
            world.SetValue("Sensor::Blocked", false);
            world.SetValue("Robot::Program", "Idle");

            var variables = new[] { "Conveyor::Speed", "Sensor::Blocked", "Robot::Program" }
                .Select(name => new SimulationVariableInfo { Name = name }).ToList();
            var group = new VariableGroup { Enabled = true, DataFlowDirection = VariableGroupDataDirection.SimulationInput };
            // Created with false, so these items are not subscribed to world changes; their cached
            // values stay as they are at this point.
            group.GroupItems.AddRange(variables.Select(v => new VariableGroupItem { SimulationVariable = SimulationVariable.Create(world, v, false) }));
            var server = new Server { Connected = true };
            server.VariableGroups.Add(group);
            var connectivity = new ConnectivityCore();
            connectivity.ConnectionPlugins.Add(new ConnectionPlugin());
            connectivity.ConnectionPlugins[0].Servers.Add(server);

            // PluginCatalog keeps only the plug-in's types that load, so the panel's view model
            // can be composed even when a view type cannot load.
            var container = new CompositionContainer(PluginCatalog.Create(Assembly.Load("IORecordAndReplay")));
            // The panel's importing constructor needs these three exports. They must be added
            // before GetExportedValue, or MEF cannot build the panel and throws.
            container.ComposeExportedValue<IApplication>(application);
            container.ComposeExportedValue<IConsoleViewModel>(new ConsoleViewModel());
            container.ComposeExportedValue<IConnectivityCore>(connectivity);
            // Creating the panel attaches its handlers to the simulation events and the layout
            // events.
            var panel = container.GetExportedValue<IDockableScreen>();

            // Record while the server writes new values into the variables.
            Call(panel, "CreateNewRecording");
            // The panel reads the mode and the current recording only when SimulationStarted is
            // raised, so both must be set before Run.
            Call(panel, "SetRecordMode");
            // Delays count from Elapsed, which is 0 here, so the writes fall at 1.0, 2.5 and 4.0
            // s, all inside the 5 s run. At 2.5 s two variables change in one callback.
            simulation.ScheduleCallback(1.0, SimEventSchedulingOrder.EarliestFirst, t => world.SetValue("Conveyor::Speed", 0.5));
            simulation.ScheduleCallback(2.5, SimEventSchedulingOrder.EarliestFirst, t =>
            {
                world.SetValue("Sensor::Blocked", true);
                world.SetValue("Robot::Program", "Pick");
            });
            simulation.ScheduleCallback(4.0, SimEventSchedulingOrder.EarliestFirst, t => world.SetValue("Conveyor::Speed", 0.0));
            // Run raises SimulationStarted before any callback, so recording has begun when the
            // first value changes. The run ends with Elapsed at 5.
            simulation.Run(5);
            // Reset empties the schedule, sets Elapsed back to 0 and raises SimulationReset. The
            // panel then stops recording and clears its running flag, so the next Run counts as a
            // new start.
            simulation.Reset();

            // Replay, printing each value as it is written into the world.
            Call(panel, "SetReplayMode");
            // Created with true, so each variable raises ValueChanged on every write of its name,
            // even one that repeats the old value.
            var watched = variables.Select(v => SimulationVariable.Create(world, v, true)).ToList();
            // Elapsed is read inside the handler, so each line shows the simulation time of that
            // write.
            watched.ForEach(v => v.ValueChanged += changed => Console.WriteLine($"{simulation.Elapsed:0.0} s: {changed.VariableInfo} = {changed.CachedValue}"));
            // Reset emptied the schedule, so the only callbacks in this run are those scheduled
            // while SimulationStarted is being handled.
            simulation.Run(5);
            simulation.Reset();
            // Dispose detaches each variable from the world, so later writes print nothing.
            watched.ForEach(v => v.Dispose());

            // SaveLayout raises LayoutSaving, where the panel writes its recordings into a
            // persistent item, and copies the persistent items. It then raises LayoutSaved, where
            // the panel deletes that item from the world, so only the returned copies keep it.
            var savedLayout = application.SaveLayout();
            // Closing deletes every layout item and raises LayoutClosed, which empties the panel's
            // list of recordings.
            application.CloseLayout();
            // Loading adds copies of the saved items and raises LayoutLoaded, where the panel
            // reads the recordings back into its list.
            application.LoadLayout(savedLayout);
            var recordings = (IEnumerable)panel.GetType().GetProperty("Recordings").GetValue(panel);
            // Lists only recordings that were saved with the layout, so if no recording qualified
            // at save time, nothing is printed.
            foreach (var recording in recordings)
            {
                Console.WriteLine("Loaded with the layout: " + recording.GetType().GetProperty("DisplayName").GetValue(recording));
            }
        }

        // The panel's class is internal to the plug-in: its actions are called by name, as the view's buttons call them.
        static void Call(object panel, string action) => panel.GetType().GetMethod(action).Invoke(panel, null);
    }
}
