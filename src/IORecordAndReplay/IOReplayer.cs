/*
 * Plays a recording back into the running simulation by writing each value at its recorded
 * simulation time. StartReplay resolves the recording's variables for the current world, reads the
 * first group of records that share one timestamp into a reused buffer, and schedules a simulation
 * callback for that time. Each callback writes its group, reads the next group and schedules
 * itself again until the records run out. StopReplay clears the flag and the iterator so that any
 * callback already scheduled does nothing, then disposes the resolved variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.Connectivity.Core;

namespace IORecordAndReplay
{
	internal class IOReplayer
	{
        private readonly IApplication _application;
        private readonly ISimulation _simulation;


        private bool _isReplaying;
        private IORecording _currentRecording;


        /// <summary>
        /// This walks RecordedValues across callbacks; a new instance per replay lets older
        /// callbacks detect that they belong to an earlier run.
        /// </summary>
        private IEnumerator<ValueRecord> _valuesIterator;

        /// <summary>
        /// The buffer holds only the group currently scheduled, and each callback clears and
        /// refills it.
        /// </summary>
        private List<ValueRecord> _valuesBuffer = new List<ValueRecord>(128);
        public event Action<string> OnOutputMessage;

        internal IOReplayer(IApplication application)
        {
            _application = application;
            _simulation = application.Simulation;
        }

        internal void StartReplay(IORecording recording)
        {
            // If replay is ongoing.
            if (_isReplaying) { return; }
            _isReplaying = true;
            _currentRecording = recording;

            // Resolve simulation variables, so that their Id's match with this simulation world.
            var simulationVariables = recording.ResolveSimVariablesInValueRecords(_application.World, false);

            // Some variables may be empty, if they don't exist anymore in the layout.
            
            // Start the values iterator.
            _valuesIterator = recording.RecordedValues.GetEnumerator();

            // Starts the recursive callback loop: at each callback consumes all values that match with simulation elapsed -time
            // and then sets it to schedule the next callback at the next simulation -value timestamp.
            if (_valuesIterator.MoveNext())
            {
                _valuesBuffer.Clear();
                // we can be sure that each simulationVariable is recorded at least once.
                _valuesBuffer.Capacity = Math.Max(simulationVariables.Count, _valuesBuffer.Capacity);

                // Passing -1 lets records at simulation time 0 form the first group.
                var foundNextValueSet = FindNextValueGroup(currentSimTime: -1, _valuesBuffer);
                if (foundNextValueSet != null)
                {
                    var (simTime, values) = foundNextValueSet.Value;
                    ScheduleCallback(simTime, values);
                }
            }

            SendOutputMessage($"Starting replay from '{_currentRecording.DisplayName}' with {recording.RecordedValues.Count} values and duration {recording.Duration:g}");

            // List variables that were recorded, but don't exist anymore. User must be warned about these.
            var invalidVariables = simulationVariables.Where(v => !v.IsValid).Select(v => v.VariableInfo).Distinct();
            foreach (var invalidVar in invalidVariables)
            {
                SendOutputMessage($"Warning: Recorded simulation variable '{invalidVar}' doesn't exist anymore.");
            }
        }

        internal void StopReplay()
        {
            // Clearing the flag and nulling the iterator makes the check in pending callbacks
            // fail, so they write nothing.
            _isReplaying = false;
            _valuesIterator?.Dispose();
            _valuesIterator = null;
            _currentRecording?.DisposeSimulationVariablesInValueRecords();
            _currentRecording = null;
        }


        #region Logic for consuming ValueRecords at correct simulation time.

        /// <summary>
        /// Consumes grouping of consecutive ValueRecords that have the same SimulationTime. 
        /// Skips any records with simulation time less or equal to parameter 'currentSimTime'. This can happen if simulation was reset while replay was ongoing.
        /// Writes the recognized group into the values buffer, and returns the SimulationTime of the group.
        /// </summary>
        /// <param name="currentSimTime"></param>
        /// <param name="valuesBuffer"></param>
        private (double, List<ValueRecord>)? FindNextValueGroup(double currentSimTime, List<ValueRecord> valuesBuffer)
        {
            // If we have failed to populate the array, then we are at the end
            // of recording and should finish the callback loop.
            var current = _valuesIterator.Current;
            // This skips records at or before currentSimTime. For example, with records at 1, 2,
            // 2, 3 and currentSimTime 1, the group found is the two records at 2, and the iterator
            // stops on 3.
            while (current.SimulationTime <= currentSimTime)
            {
                if (!_valuesIterator.MoveNext()) { return null; }
                current = _valuesIterator.Current;
            }

            var simTime = current.SimulationTime;

            // Consume records with same timestamps as long as possible
            while (current.SimulationTime == simTime)
            {
                valuesBuffer.Add(current);
                if (!_valuesIterator.MoveNext()) { break; }
                current = _valuesIterator.Current;
            }

            // Return SimulationTime of the group
            return (simTime, valuesBuffer);
        }

        private void ScheduleCallback(double simTime, List<ValueRecord> values)
        {
            // The callback delay is relative to the current time. For example, a group at 4.0 with
            // 1.5 seconds elapsed is scheduled 2.5 seconds ahead.
            var secondsToNextCall = simTime - _simulation.Elapsed;
            // The iterator is captured so the callback can tell whether replay was stopped or
            // restarted after it was scheduled.
            var valuesIterator = _valuesIterator;
            SimulationTimeCallback callbackFunc = currentSimTime =>
            {
                if (_isReplaying && valuesIterator == _valuesIterator)
                {
                    // values is the same list as _valuesBuffer, so it must be written before the
                    // buffer is cleared and refilled.
                    WriteValuesToSimulation(values);
                    _valuesBuffer.Clear();
                    // The callback's own time is used so that records already behind the
                    // simulation clock are skipped.
                    var nextValues = FindNextValueGroup(currentSimTime, _valuesBuffer);
                    if (nextValues != null)
                    {
                        var (nextTime, nextVals) = nextValues.Value;
                        ScheduleCallback(nextTime, nextVals);
                    }
                    else
                    {
                        SendOutputMessage("Replay reached the end of recorded values.");
                    }
                }
            };
            _simulation.ScheduleCallback(secondsToNextCall, SimEventSchedulingOrder.EarliestFirst, callbackFunc);
        }

        private void WriteValuesToSimulation(List<ValueRecord> values)
        {
            foreach(var rv in values)
            {
                // Records resolved to InvalidSimulationVariable are skipped, and the rest are
                // written.
                if (rv.Variable is InvalidSimulationVariable) continue;
                rv.Variable.SetValue(rv.Value, false);
            }
        }
        #endregion

        void SendOutputMessage(string message)
        {
            OnOutputMessage?.Invoke(message);
        }
    }
}
